// Stand-in for the game's building pieces (assembly_valheim): WearNTear, Piece, Cover, the damage types and
// StaticPhysics. Plain components holding the game's field names, doing just what the plug-in's patches and reads need.
using System;
using System.Collections.Generic;
using UnityEngine;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

// One hit: how much and where.
public class HitData
{
    public float m_damage;
    public Vector3 m_point;
    /// <summary>
    /// GetTotalDamage returns this one float, whereas the game's HitData sums the amounts of its
    /// several damage types.
    /// </summary>
    public float GetTotalDamage() { return m_damage; }
}

// A build piece: its category; every live piece is listed in s_allPieces.
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public string m_name = "";
    public PieceCategory m_category;
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy() { s_allPieces.Remove(this); }
}

// A piece's health, support, roof and snow. Pieces tick once a second from their own Update.
public class WearNTear : MonoBehaviour, IDestructible
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public Renderer m_snow;
    public Renderer m_snowWorn;
    public Renderer m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public float m_health = 100f;
    public float m_snowBuildup;
    public bool m_noRoofWear = true;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static readonly Collider[] s_tempColliders = new Collider[128];
    private ZNetView m_nview;
    private Heightmap m_connectedHeightMap;
    private Collider[] m_colliders;
    private List<Collider> m_supportColliders = new List<Collider>();
    private float m_support;
    private bool m_haveRoof;
    private float m_healthNow;
    private float m_ashlands;
    private float m_highlightUntil;
    private float m_tick;
    private MaterialPropertyBlock m_propertyBlock;

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_colliders = GetComponentsInChildren<Collider>(true);
        m_propertyBlock = new MaterialPropertyBlock();
        m_healthNow = m_health;
        s_allInstances.Add(this);
        SetHealthVisual(1f, false);
    }

    private void Start()
    {
        m_connectedHeightMap = Heightmap.FindHeightmap(transform.position);
        if (m_connectedHeightMap != null)
        {
            m_connectedHeightMap.m_clearConnectedWearNTearCache += ClearCachedSupport;
        }
        UpdateCover(0f);
    }

    private void OnDestroy()
    {
        if (m_connectedHeightMap != null)
        {
            m_connectedHeightMap.m_clearConnectedWearNTearCache -= ClearCachedSupport;
        }
        s_allInstances.Remove(this);
    }

    private void Update()
    {
        m_tick += Time.deltaTime;
        if (m_tick < 1f) return;
        float dt = m_tick;
        m_tick = 0f;
        UpdateCover(dt);
        UpdateSupport();
        UpdateWear(dt);
    }

    // Roof and snow: the roof flag from Cover, the snow level from the piece's ZDO.
    private void UpdateCover(float dt)
    {
        m_haveRoof = HaveRoof();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        m_snowBuildup = zdo != null && !m_haveRoof ? zdo.GetFloat(ZDOVars.s_snow, 0f) : 0f;
        UpdateSnowVisual();
    }

    private bool HaveRoof() { return Cover.IsUnderRoof(transform.position); }

    private void UpdateSnowVisual()
    {
        bool snow = m_snowBuildup > 0.25f;
        float h = m_healthNow / m_health;
        if (m_snow != null) m_snow.gameObject.SetActive(snow && h > 0.75f);
        if (m_snowWorn != null) m_snowWorn.gameObject.SetActive(snow && h > 0.25f && h <= 0.75f);
        if (m_snowBroken != null) m_snowBroken.gameObject.SetActive(snow && h <= 0.25f);
    }

    // Support: full on the ground (or with no terrain under it), otherwise the best of the supporting pieces below, less 10 %.
    private void UpdateSupport()
    {
        if (m_supportColliders.Count == 0)
        {
            ClearCachedSupport();
            Vector3 p = transform.position;
            int n = 0;
            foreach (WearNTear other in s_allInstances)
            {
                if (other == this || n >= s_tempColliders.Length || other.m_colliders == null) continue;
                Vector3 d = other.transform.position - p;
                if (d.y < -0.1f && d.y > -4f && d.x * d.x + d.z * d.z < 4f)
                    foreach (Collider c in other.m_colliders) if (c != null && n < s_tempColliders.Length) { s_tempColliders[n++] = c; m_supportColliders.Add(c); }
            }
            for (int i = n; i < s_tempColliders.Length; i++) s_tempColliders[i] = null;
        }
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(transform.position) : transform.position.y;
        if (transform.position.y - ground < 0.5f) { m_support = GetMaxSupport(); return; }
        float best = 0f;
        foreach (Collider c in m_supportColliders)
        {
            WearNTear w = c != null ? c.GetComponentInParent<WearNTear>() : null;
            if (w != null) best = Mathf.Max(best, w.m_support * 0.9f);
        }
        m_support = best;
    }

    private void ClearCachedSupport() { m_supportColliders.Clear(); }

    /// <summary>
    /// Here every piece gets the same fixed maximum support, whereas in the game the maximum
    /// depends on the piece's material.
    /// </summary>
    private float GetMaxSupport() { return 1500f; }

    private void UpdateWear(float dt)
    {
        // In this stub, weather wear comes only from snow on a piece with no roof, whereas in the
        // game a piece with no roof wears in the rain.
        if (m_noRoofWear && !m_haveRoof && m_snowBuildup > 0.5f) ApplyDamage(dt * 0.05f);
    }

    public void Damage(HitData hit) { ApplyDamage(hit.GetTotalDamage()); }

    public DestructibleType GetDestructibleType() { return DestructibleType.Default; }

    public bool ApplyDamage(float damage)
    {
        if (damage <= 0f || m_healthNow <= 0f) return false;
        m_healthNow -= damage;
        if (m_healthNow <= 0f) { Destroy(); return true; }
        SetHealthVisual(m_healthNow / m_health, true);
        return true;
    }

    public void Remove() { Destroy(); }

    private void Destroy()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(gameObject);
    }

    public float GetHealthPercentage() { return Mathf.Clamp01(m_healthNow / m_health); }

    // Shows the one state object that matches the health fraction.
    private void SetHealthVisual(float health, bool triggerEffects)
    {
        if (m_new != null) m_new.SetActive(health > 0.75f || (m_worn == null && m_broken == null));
        if (m_worn != null) m_worn.SetActive(health <= 0.75f && (health > 0.25f || m_broken == null));
        if (m_broken != null) m_broken.SetActive(health <= 0.25f);
        UpdateSnowVisual();
    }

    private void SetAshlandsMaterialValue(float v)
    {
        m_ashlands = v;
        m_propertyBlock.SetFloat(Shader.PropertyToID("_AshlandsBurn"), v);
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(m_propertyBlock);
    }

    public void Highlight() { m_highlightUntil = Time.time + 0.2f; }
}

// Shelter around a point, answered from the pieces nearby (no physics): a piece within 1.5 m of a cover ray counts as a hit.
public static class Cover
{
    private static Vector3[] m_coverRays = MakeRays();

    private static Vector3[] MakeRays()
    {
        List<Vector3> rays = new List<Vector3>();
        for (int a = 0; a < 8; a++)
            for (int e = 0; e < 3; e++)
                rays.Add(Quaternion.Euler(-e * 30f, a * 45f, 0f) * Vector3.forward);
        rays.Add(Vector3.up);
        return rays.ToArray();
    }

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minHeight = 0.5f)
    {
        int hits = 0;
        foreach (Vector3 dir in m_coverRays)
            if (Hit(startPos + dir * minHeight, dir)) hits++;
        coverPercentage = (float)hits / m_coverRays.Length;
        underRoof = IsUnderRoof(startPos);
    }

    public static bool IsUnderRoof(Vector3 startPos) { return Hit(startPos + Vector3.up * 0.1f, Vector3.up); }

    private static bool Hit(Vector3 from, Vector3 dir)
    {
        foreach (WearNTear w in WearNTear.GetAllInstances())
        {
            if (w == null) continue;
            Vector3 d = w.transform.position - from;
            float along = Vector3.Dot(d, dir);
            if (along > 0.1f && along < 30f && (d - dir * along).sqrMagnitude < 2.25f) return true;
        }
        return false;
    }
}

// Something that lies on the ground and falls when the ground goes away.
public class StaticPhysics : MonoBehaviour
{
    public bool m_pushUp = true;
    private bool m_falling;
    private float m_speed;

    public bool IsFalling => m_falling;

    private float m_next;

    // Once a second: nothing under it starts a fall, sunk into the ground pushes it up.
    private void Update()
    {
        if (m_falling) { FallUpdate(); return; }
        if (Time.time < m_next || ZoneSystem.instance == null) return;
        m_next = Time.time + 1f;
        if (transform.position.y > ZoneSystem.instance.GetSolidHeight(transform.position) + 0.1f) Fall();
        else PushUp();
    }

    private void Fall() { m_falling = true; m_speed = 0f; }

    private void FallUpdate()
    {
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(transform.position) : float.NegativeInfinity;
        m_speed += 9.81f * Time.deltaTime;
        Vector3 p = transform.position;
        p.y = Mathf.Max(ground, p.y - m_speed * Time.deltaTime);
        transform.position = p;
        if (p.y <= ground) m_falling = false;
    }

    private void PushUp()
    {
        if (!m_pushUp || ZoneSystem.instance == null) return;
        float ground = ZoneSystem.instance.GetSolidHeight(transform.position);
        Vector3 p = transform.position;
        if (p.y < ground) { p.y = ground; transform.position = p; }
    }
}
