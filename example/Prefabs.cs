/*
 * Builds in code the prefab GameObjects that HostWorld.Start puts into the network scene's prefab
 * list, plus two plain objects it places itself: the grass patch, instantiated once, and the water
 * tiles laid from its frame loop. Nearly every prefab starts from Root, which gives a named object
 * with a ZNetView under the inactive holder. Piece adds the building layer, collider and wear
 * looks, and the furniture and fire builders extend that result. Every visible part comes from
 * Child with a Cube mesh and a Mat material. Each call to Make builds a fresh set of objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.Example
{
    /// <summary>The game's prefabs the world uses, made in code with the components the plug-in looks for.</summary>
    public static class Prefabs
    {
        /// <summary>
        /// Made on first use by Holder; every prefab and the grass patch hang under it.
        /// </summary>
        private static GameObject s_holder;

        /// <summary>Prefabs sit under an inactive holder, so they never wake; their clones do.</summary>
        public static GameObject Holder
        {
            get
            {
                // Unity's overloaded == also reports a destroyed object as null, so a destroyed
                // holder is replaced by a fresh inactive one.
                if (s_holder == null) { s_holder = new GameObject("_Prefabs"); s_holder.SetActive(false); }
                return s_holder;
            }
        }

        public static List<GameObject> Make()
        {
            // These two materials are made once and shared by every prefab that takes them, so
            // changing one changes them all.
            Material wood = Mat("Custom/Piece", "woodwall");
            Material stone = Mat("Custom/Piece", "stonefloor");
            // Each prefab's GameObject name is what HostWorld.Place looks up with the first word
            // of a world line, so renaming an object here breaks world files that use the old
            // name.
            return new List<GameObject>
            {
                Piece("wood_wall", Cube(new Vector3(2f, 2f, 0.25f)), wood),
                Piece("stone_floor", Cube(new Vector3(2f, 0.25f, 2f)), stone),
                Roof(wood),
                Sign(wood),
                ItemStand(wood),
                Fire(stone),
                Tree(),
                Rock(),
                Bush(),
                Campfire(stone),
                Pillar(stone, wood),
                Smelter(stone),
                CookingStation(stone),
                Sound(),
                Portal(stone),
                Rock5(),
                MineRock(),
                Stone(),
                FishItem(),
                Mist(),
                Synced(Piece("wood_beam", Cube(new Vector3(2f, 0.25f, 0.25f)), wood), true),
                Synced(Piece("Cart", Cube(new Vector3(2f, 1f, 3f)), wood), false),
                Synced(Item("Wood", Cube(new Vector3(0.5f, 0.2f, 0.2f)), wood), false),
            };
        }

        // Networked motion: a ZSyncTransform with a rigidbody, kinematic on a fixed piece.
        private static GameObject Synced(GameObject go, bool kinematic)
        {
            go.AddComponent<ZSyncTransform>();
            // The beam's rigidbody is kinematic, so physics does not move it. The cart and the
            // Wood item are left to physics.
            go.AddComponent<Rigidbody>().isKinematic = kinematic;
            return go;
        }

        private static GameObject Item(string name, Mesh mesh, Material mat)
        {
            // Unlike Piece, this adds no collider and no wear looks: only the ItemDrop and one
            // "model" child.
            GameObject go = Root(name);
            go.AddComponent<ItemDrop>();
            Child(go, "model", mesh, mat);
            return go;
        }

        private static GameObject Root(string name)
        {
            // With worldPositionStays false the object keeps a zero local transform under the
            // holder.
            var go = new GameObject(name);
            go.transform.SetParent(Holder.transform, false);
            // HostWorld.Place reads this view's m_type and m_distant into the ZDO it creates.
            go.AddComponent<ZNetView>();
            return go;
        }

        private static GameObject Piece(string name, Mesh mesh, Material mat)
        {
            GameObject go = Root(name);
            go.layer = LayerMask.NameToLayer("piece");
            var piece = go.AddComponent<Piece>();
            // For example, "wood_wall" gets the piece name "$wood_wall".
            piece.m_name = "$" + name;
            // Walls and floors are building pieces; the furniture prefabs below say so of themselves.
            piece.m_category = global::Piece.PieceCategory.Building;
            // The new, worn and broken looks share one Mesh and one Material, so only their
            // visibility tells them apart.
            GameObject look = Child(go, "new", mesh, mat);
            var wnt = go.AddComponent<WearNTear>();
            wnt.m_new = look;
            wnt.m_worn = Child(go, "worn", mesh, mat);
            wnt.m_broken = Child(go, "broken", mesh, mat);
            // Only the "new" look starts visible.
            wnt.m_worn.SetActive(false);
            wnt.m_broken.SetActive(false);
            // Cube recalculates its bounds, so the collider's size equals the box size passed in,
            // for example 2 by 2 by 0.25 for the wall.
            go.AddComponent<BoxCollider>().size = mesh.bounds.size;
            return go;
        }

        // A roof piece with the game's snow cap: a snow layer over the top that the piece shows while snow lies on it.
        private static GameObject Roof(Material mat)
        {
            GameObject go = Piece("wood_roof", Cube(new Vector3(2f, 0.25f, 2f)), mat);
            // Cube boxes rise from their pivot, so a local y of 0.25 sets the cap on the top face
            // of the 0.25-high roof box.
            GameObject cap = Child(go, "snow", Cube(new Vector3(2f, 0.1f, 2f)), Mat("Custom/Piece", "snow"));
            cap.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            go.GetComponent<WearNTear>().m_snow = cap.GetComponent<MeshRenderer>();
            return go;
        }

        private static GameObject Sign(Material mat)
        {
            GameObject go = Piece("sign", Cube(new Vector3(1f, 0.5f, 0.1f)), mat);
            go.AddComponent<Sign>();
            // The writing: a world-space canvas on the board's face.
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            // The canvas sits at half the board's 0.5 height. At z -0.06 it is just in front of
            // the board, whose front face is at -0.05 for a 0.1-deep box.
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.transform.SetParent(go.transform, false);
            canvas.transform.localPosition = new Vector3(0f, 0.25f, -0.06f);
            // This overrides the Building category that Piece set.
            go.GetComponent<Piece>().m_category = global::Piece.PieceCategory.Furniture;
            return go;
        }

        private static GameObject ItemStand(Material mat)
        {
            GameObject go = Piece("itemstand", Cube(new Vector3(0.5f, 0.5f, 0.1f)), mat);
            go.GetComponent<Piece>().m_category = global::Piece.PieceCategory.Furniture;
            var stand = go.AddComponent<ItemStand>();
            // The attach point is an empty child at the stand's pivot.
            stand.m_attachOther = new GameObject("attach").transform;
            stand.m_attachOther.SetParent(go.transform, false);
            return go;
        }

        private static GameObject Fire(Material mat)
        {
            GameObject go = Piece("fire_pit", Cube(new Vector3(1.5f, 0.3f, 1.5f)), mat);
            var fire = go.AddComponent<Fireplace>();
            // The light and the flare hang under this object, so showing or hiding it switches
            // them together.
            fire.m_enabledObject = new GameObject("_enabled");
            fire.m_enabledObject.transform.SetParent(go.transform, false);
            var light = new GameObject("Point light").AddComponent<Light>();
            light.type = LightType.Point;
            // This fire light has range 10 and a LightFlicker component, so its updates go through
            // the plug-in's LightFlicker tiering patch. PointLight below makes lights of range 8
            // with no flicker.
            light.range = 10f;
            light.shadows = LightShadows.Soft;
            light.transform.SetParent(fire.m_enabledObject.transform, false);
            light.transform.localPosition = new Vector3(0f, 1f, 0f);
            light.gameObject.AddComponent<LightFlicker>();
            // The game's fire pit glows with a flare particle over its flames.
            var flare = new GameObject("flare");
            flare.transform.SetParent(fire.m_enabledObject.transform, false);
            flare.AddComponent<ParticleSystem>();
            flare.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Custom/Particle", "flare");
            return go;
        }

        private static Light PointLight(GameObject parent)
        {
            // Used by Smelter and CookingStation; the light sits one unit above the parent's
            // pivot.
            var light = new GameObject("Point light").AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 8f;
            light.shadows = LightShadows.Soft;
            light.transform.SetParent(parent.transform, false);
            light.transform.localPosition = new Vector3(0f, 1f, 0f);
            return light;
        }

        // A fire that never runs out, with a looping flame, a flickering light and a heat area.
        private static GameObject Campfire(Material mat)
        {
            // The campfire reuses the whole fire pit and only renames the object. Its Piece name
            // therefore stays "$fire_pit".
            GameObject go = Fire(mat);
            go.name = "campfire";
            var fire = go.GetComponent<Fireplace>();
            fire.m_infiniteFuel = true;
            var flame = new GameObject("flames");
            // The flames and the heat area go under the same enabled object as the light and
            // flare, so they switch with the fire.
            flame.transform.SetParent(fire.m_enabledObject.transform, false);
            flame.AddComponent<ParticleSystem>();
            flame.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Custom/Particle", "flame");
            var heat = new GameObject("heat");
            heat.transform.SetParent(fire.m_enabledObject.transform, false);
            // The area's type combines the Heat and Fire flags.
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            return go;
        }

        private static GameObject Smelter(Material mat)
        {
            GameObject go = Piece("smelter", Cube(new Vector3(2f, 3f, 2f)), mat);
            var smelter = go.AddComponent<Smelter>();
            smelter.m_enabledObject = new GameObject("_enabled");
            smelter.m_enabledObject.transform.SetParent(go.transform, false);
            // The smelter's light lives under its enabled object, so it shows only while that
            // object is active.
            PointLight(smelter.m_enabledObject);
            return go;
        }

        private static GameObject CookingStation(Material mat)
        {
            GameObject go = Piece("cooking_station", Cube(new Vector3(1.5f, 0.2f, 0.3f)), mat);
            var station = go.AddComponent<CookingStation>();
            station.m_haveFireObject = new GameObject("HaveFire");
            station.m_haveFireObject.transform.SetParent(go.transform, false);
            // Here the light hangs under the station's fire object instead of an enabled object.
            PointLight(station.m_haveFireObject);
            return go;
        }

        // A looping sound emitter (a waterfall, a fire's crackle).
        private static GameObject Sound()
        {
            GameObject go = Root("sfx_loop");
            // This prefab has a network view and the sound emitter but no mesh, collider or piece.
            go.AddComponent<ZSFX>();
            return go;
        }

        private static GameObject Portal(Material mat)
        {
            GameObject go = Piece("portal_wood", Cube(new Vector3(2f, 3f, 0.5f)), mat);
            var portal = go.AddComponent<TeleportWorld>();
            // The root has no renderer, and the worn and broken looks are inactive, so this picks
            // the renderer of the "new" look.
            portal.m_model = go.GetComponentInChildren<MeshRenderer>();
            portal.m_tag = "home";
            return go;
        }

        // A piece that takes no damage (negative health): stone with a wooden cap, two materials.
        private static GameObject Pillar(Material stone, Material wood)
        {
            GameObject go = Piece("marble_pillar", Cube(new Vector3(0.5f, 3f, 0.5f)), stone);
            go.GetComponent<WearNTear>().m_health = -1f;
            // The cap is parented to the "new" look, so it shows only with that look. Its local y
            // of 3 puts it on top of the 3-high column, and at 0.7 wide it overhangs the 0.5-wide
            // column.
            Child(go.GetComponent<WearNTear>().m_new, "cap", Cube(new Vector3(0.7f, 0.2f, 0.7f)), wood).transform.localPosition = new Vector3(0f, 3f, 0f);
            return go;
        }

        // A rock of hit areas that the game combines into one mesh while intact; its LOD group shows that mesh.
        private static GameObject Rock5()
        {
            GameObject go = Root("rock5");
            go.layer = LayerMask.NameToLayer("static_solid");
            Material rock = Mat("Custom/StaticRock", "rock5");
            // The root's MeshFilter starts with no mesh; it is the slot for the combined mesh that
            // the renderer below draws.
            go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = rock;
            var areas = new GameObject("areas");
            areas.transform.SetParent(go.transform, false);
            // Each hit area is a collider of its own, so a hit lands on one area.
            for (int i = 0; i < 4; i++)
            {
                GameObject area = Child(areas, "area" + i, Cube(new Vector3(2f, 2f, 2f)), rock);
                // The index lays out a 2 by 2 grid. i=0 goes to (0,0), 1 to (2,0), 2 to (0,2) and
                // 3 to (2,2), so the four 2-unit cubes form a 4 by 4 footprint.
                area.transform.localPosition = new Vector3(i % 2 * 2f, 0f, i / 2 * 2f);
                area.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            }
            // The group's single LOD holds only the root renderer, which Unity culls once the rock
            // fills less than a tenth of the screen height.
            go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { mr }) });
            go.AddComponent<MineRock5>();
            return go;
        }

        // A rock shown whole by its base model; mining hides a hit area and shows the other areas in its place.
        private static GameObject MineRock()
        {
            GameObject go = Root("MineRock_Tin");
            go.layer = LayerMask.NameToLayer("static_solid");
            Material rock = Mat("Custom/StaticRock", "tin");
            var mine = go.AddComponent<MineRock>();
            // The whole 4-wide base model spans x from -2 to 2 around the pivot.
            mine.m_baseModel = Child(go, "model", Cube(new Vector3(4f, 2f, 2f)), rock);
            mine.m_areaRoot = new GameObject("areas");
            mine.m_areaRoot.transform.SetParent(go.transform, false);
            // i=0 puts an area at x -1 and i=1 at x 1. Each area is 2 wide, so together they span
            // -2 to 2, the base model's footprint.
            for (int i = 0; i < 2; i++) Child(mine.m_areaRoot, "area" + i, Cube(new Vector3(2f, 2f, 2f)), rock).transform.localPosition = new Vector3(i * 2f - 1f, 0f, 0f);
            return go;
        }

        // A stone lying on the ground, picked by hand; it falls when what held it goes.
        private static GameObject Stone()
        {
            GameObject go = Root("Pickable_Stone");
            // The stone's look is one child, and no collider is added.
            Child(go, "stone", Cube(new Vector3(0.4f, 0.3f, 0.4f)), Mat("Custom/StaticRock", "stone"));
            go.AddComponent<Pickable>();
            go.AddComponent<StaticPhysics>();
            return go;
        }

        // A fish lying as an item: a body at rest, its look under a LOD group that the fish parks when far.
        private static GameObject FishItem()
        {
            GameObject go = Root("Fish1");
            // This rigidbody is not kinematic, so physics moves the fish item.
            go.AddComponent<Rigidbody>();
            go.AddComponent<ItemDrop>();
            go.AddComponent<Fish>();
            GameObject look = Child(go, "fish", Cube(new Vector3(0.2f, 0.2f, 0.8f)), Mat("Custom/Vegetation", "fish"));
            // The look is culled below 2% of the screen height.
            go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.02f, new Renderer[] { look.GetComponent<MeshRenderer>() }) });
            return go;
        }

        // The weather's mist: a particle effect on the game's mist shader.
        private static GameObject Mist()
        {
            GameObject go = Root("mist");
            go.AddComponent<ParticleSystem>();
            // The material is found by that exact shader name.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Lux Lit Particles/ Tess Bumped", "mist_puff");
            go.AddComponent<ParticleMist>();
            return go;
        }

        /// <summary>A zone's water tile: a plain object (no network view) laid in the zone under the given heightmap.</summary>
        public static GameObject WaterTile(Heightmap heightmap, float y)
        {
            var go = new GameObject("WaterVolume");
            // The tile is parented to the heightmap's parent, the zone root. HostWorld.LayWater
            // checks that same parent for a WaterVolume, which is why each zone gets at most one
            // tile.
            go.transform.SetParent(heightmap.transform.parent, false);
            // Position is set in world space after parenting: x and z come from the heightmap and
            // y from the water line.
            go.transform.position = new Vector3(heightmap.transform.position.x, y, heightmap.transform.position.z);
            GameObject surface = Child(go, "WaterSurface", Cube(new Vector3(64f, 0.01f, 64f)), Mat("Custom/Water", "water"));
            // The 0.01-high box spans local y 0 to 0.01, so this shift to -0.005 centres the slab
            // on the water level.
            surface.transform.localPosition = new Vector3(0f, -0.005f, 0f);
            var volume = go.AddComponent<WaterVolume>();
            volume.m_waterSurface = surface.GetComponent<MeshRenderer>();
            volume.m_heightmap = heightmap;
            volume.m_forceDepth = 0f;
            return go;
        }

        private static GameObject Tree()
        {
            GameObject go = Root("Beech1");
            go.layer = LayerMask.NameToLayer("static_solid");
            Material bark = Mat("Custom/Vegetation", "beech_bark");
            // The tree's trunk is the root object itself.
            go.AddComponent<TreeBase>().m_trunk = go;
            // Both LOD looks are the same 1 by 8 by 1 bark box.
            Lods(go, Child(go, "lod0", Cube(new Vector3(1f, 8f, 1f)), bark), Child(go, "lod1", Cube(new Vector3(1f, 8f, 1f)), bark));
            // The capsule's 8 height matches the 8-high trunk box.
            go.AddComponent<CapsuleCollider>().height = 8f;
            return go;
        }

        // A pickable: the berries hide when picked and grow back after the respawn time.
        private static GameObject Bush()
        {
            GameObject go = Root("RaspberryBush");
            Material leaves = Mat("Custom/Vegetation", "raspberry");
            Child(go, "bush", Cube(new Vector3(1f, 1f, 1f)), leaves);
            var pick = go.AddComponent<Pickable>();
            // Only the "berries" child hides on picking; the "bush" child stays.
            pick.m_hideWhenPicked = Child(go, "berries", Cube(new Vector3(0.8f, 0.3f, 0.8f)), leaves);
            // Picked berries come back after 5 minutes.
            pick.m_respawnTimeMinutes = 5f;
            return go;
        }

        private static GameObject Rock()
        {
            GameObject go = Root("rock1");
            go.layer = LayerMask.NameToLayer("static_solid");
            Material rock = Mat("Custom/StaticRock", "rock");
            // A Destructible with the same two-level Lods setup as the tree.
            go.AddComponent<Destructible>();
            Lods(go, Child(go, "lod0", Cube(new Vector3(3f, 2f, 3f)), rock), Child(go, "lod1", Cube(new Vector3(3f, 2f, 3f)), rock));
            go.AddComponent<BoxCollider>().size = new Vector3(3f, 2f, 3f);
            return go;
        }

        // Grass is the game's clutter: a plain object (no network view) whose InstanceRenderer draws many blades.
        public static GameObject Grass()
        {
            // There is no ZNetView here, so the patch is not in Make's list; HostWorld
            // instantiates it directly.
            var go = new GameObject("grass_patch");
            go.transform.SetParent(Holder.transform, false);
            var ir = go.AddComponent<InstanceRenderer>();
            ir.m_mesh = Cube(new Vector3(0.1f, 0.5f, 0.1f));
            ir.m_material = Mat("Custom/Grass", "grass");
            // 64 blades on an 8 by 8 grid one unit apart: i=10 lands at (2, 0, 1).
            for (int i = 0; i < 64; i++) ir.AddInstance(new Vector3(i % 8, 0f, i / 8), Quaternion.identity);
            return go;
        }

        private static void Lods(GameObject go, GameObject lod0, GameObject lod1)
        {
            var group = go.AddComponent<LODGroup>();
            // lod0 shows down to 40% of the screen height, lod1 down to 5%, and below that the
            // object is culled.
            group.SetLODs(new[]
            {
                new LOD(0.4f, new Renderer[] { lod0.GetComponent<MeshRenderer>() }),
                new LOD(0.05f, new Renderer[] { lod1.GetComponent<MeshRenderer>() }),
            });
        }

        private static GameObject Child(GameObject parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            // Assigning sharedMesh lets callers that pass one Mesh, like Piece, reuse it across
            // children without copies.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            return go;
        }

        private static Material Mat(string shader, string name)
        {
            // Shader.Find works by name, so the shader strings must match shaders known to the
            // running engine.
            var mat = new Material(Shader.Find(shader)) { name = name };
            // Each material gets Unity's built-in white texture as _MainTex.
            mat.SetTexture("_MainTex", Texture2D.whiteTexture);
            return mat;
        }

        /// <summary>A box of the given size, centred on its pivot's floor.</summary>
        private static Mesh Cube(Vector3 size)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // Each of the six faces gets its own four vertices, so each face carries its own
            // normal: 24 vertices and 12 triangles in all.
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in axes)
            {
                // a is the normal's components rotated one place, which is perpendicular to an
                // axis normal, and b is their cross product. For right (1,0,0), a is (0,0,1) and b
                // is (0,-1,0).
                Vector3 a = new Vector3(normal.y, normal.z, normal.x), b = Vector3.Cross(normal, a);
                int start = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    // Bit 0 of i picks the sign of a and bit 1 the sign of b, giving the face's
                    // four corners of a cube spanning ±1.
                    Vector3 c = normal + ((i & 1) == 0 ? -a : a) + ((i & 2) == 0 ? -b : b);
                    // The corners are halved to ±0.5, scaled by size, then lifted by half the
                    // height, so y runs from 0 to size.y. For size (2,2,0.25), corner (1,1,1)
                    // becomes (1,2,0.125).
                    v.Add(Vector3.Scale(c * 0.5f, size) + new Vector3(0f, size.y * 0.5f, 0f));
                    n.Add(normal);
                    // The UVs come from the same two bits, so each face maps the whole 0 to 1
                    // square.
                    uv.Add(new Vector2(i & 1, (i >> 1) & 1));
                }
                tri.AddRange(new[] { start, start + 2, start + 1, start + 1, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = "box" };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            // Piece reads these bounds to size its collider.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
