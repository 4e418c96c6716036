/*
 * Holds the shared data types of the indirect renderer, the hashing helpers and a Harmony patch on
 * sky depth rendering. Batch holds one mesh, submesh and material draw with its cached render
 * state. GroupSlots keeps a group's slot lists, its Lanes and an optional GroupStage, whose native
 * arrays StagePrepJob fills in parallel. That job turns each instance matrix into a GpuInstance
 * with LOD values, flags and world bounds. OrderCompare sorts indices into s_batches so batches
 * sharing shader, material and mesh end up next to each other. The depth patch can skip
 * RenderDepth while the rounded anchor stays still, and after each render that runs it records and
 * samples the depth texture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        // FNV-1a over 32-bit words.
        internal static ulong ContentHash(NativeArray<uint> data)
        {
            // h starts at the 64-bit FNV offset basis. Each 32-bit word is XORed in whole, then
            // multiplied by the 64-bit FNV prime, with the product wrapping modulo 2^64. An empty
            // array returns the starting value unchanged.
            ulong h = 1469598103934665603ul;
            for (int i = 0; i < data.Length; i++)
                h = (h ^ data[i]) * 1099511628211ul;
            return h;
        }

        /// <summary>
        /// Runs the same FNV-1a steps as ContentHash, so both return equal values for equal word
        /// sequences.
        /// </summary>
        internal static ulong FingerprintHash(NativeArray<uint> data)
        {
            ulong h = 1469598103934665603ul;
            for (int i = 0; i < data.Length; i++)
                h = (h ^ data[i]) * 1099511628211ul;
            return h;
        }

        /// <summary>
        /// Builds one line of log text for a readback. A null read is reported first, then any
        /// Error. Otherwise it gives the hash as 16 uppercase hex digits with the vertex and index
        /// byte counts.
        /// </summary>
        private static string DescribeRead(GpuRead r)
        {
            if (r == null) return "no answer";
            if (r.Error != null) return r.Error;
            return $"{r.Hash:X16} ({r.Vertex.Length} + {r.Index.Length} bytes)";
        }

        /// <summary>
        /// One draw unit: a mesh submesh with its material, shadow and layer settings, instance
        /// Count and Capacity, world bounds, property blocks and cached RenderParams. The int and
        /// sbyte cache fields start at -1, and CasterPass at -2, until they are set.
        /// </summary>
        internal sealed class Batch
        {
            public int Index;
            public Mesh Mesh;
            public int SubMesh;
            public Material Material;
            public ShadowCastingMode Shadows;
            public bool ReceiveShadows;
            public int Layer;
            public uint RenderingLayerMask;
            public Bounds LocalBounds;
            public Vector4 Lod;
            public float StartHeight;
            public float EndHeight;
            public Material PrepassMat;
            public bool LodLast;
            public bool LodPerInstance;
            public int Count;
            public int Capacity;
            public int VisibleOffset;
            public long Tris;
            public Bounds World;
            public bool WorldSet;
            public MaterialPropertyBlock CameraProps;
            public MaterialPropertyBlock ShadowProps;
            public MaterialPropertyBlock OtherProps;
            public MaterialPropertyBlock[] SlotProps;
            public RenderParams CachedRp;
            public Camera CachedRpCamera;
            public bool CachedRpOk;
            public bool MeshOk;
            public bool MatOk;
            public bool PlaceQueued;
            public bool Placed;
            public int VertCount = -1;
            public float MaxScale = 1f;
            public sbyte FarCard = -1;
            public sbyte OpaqueQueue = -1;
            public sbyte PrepassCard = -1;
            public int CasterPass = -2;
            public int CasterBound = -1;
            public int LocalBound = -1;
        }

        /// <summary>
        /// One lane of a group: a Batch with its LOD values, plus growing lists of matrices and
        /// slots. Start begins at float.MaxValue. For its BatchStart field, StagePrepJob treats
        /// that value as giving no start cell.
        /// </summary>
        private sealed class Lane
        {
            public Batch Batch;
            public Vector4 Lod;
            public float End;
            public readonly List<Matrix4x4> Mats = new List<Matrix4x4>();
            public readonly List<int> Slots = new List<int>();
            public float Start = float.MaxValue;
        }

        /// <summary>
        /// Version starts at -1, and LkVersion and LkShape at int.MinValue. A first comparison
        /// against them therefore differs from any nonnegative value.
        /// </summary>
        private sealed class GroupSlots
        {
            public int Seen;
            public int LkGen;
            public int LkExt;
            public int LkSlots;
            public bool LkActive;
            public GroupStage Stage;
            public int Version = -1;
            public int LkVersion = int.MinValue;
            public int LkShape = int.MinValue;
            public readonly List<int> Slots = new List<int>();
            public readonly List<int> SlotInstance = new List<int>();
            public readonly List<Lane> Lanes = new List<Lane>();
        }

        // Orders batch indices by shader, material, mesh and submesh, then by index.
        private sealed class OrderCompare : IComparer<int>
        {
            internal static readonly OrderCompare Instance = new OrderCompare();

            /// <summary>
            /// A null material or mesh counts as id 0. The last tie break on the index itself makes
            /// the order total, so two distinct indices never compare equal. An unstable sort still
            /// gives a repeatable order: batches 3 and 7 with the same keys always come out as 3
            /// before 7.
            /// </summary>
            public int Compare(int x, int y)
            {
                Batch a = s_batches[x];
                Batch b = s_batches[y];
                // A null material gives a null shader as well, so both of its keys fall to 0.
                int c = Id(a.Material != null ? a.Material.shader : null)
                    .CompareTo(Id(b.Material != null ? b.Material.shader : null));
                if (c != 0) return c;
                c = Id(a.Material).CompareTo(Id(b.Material));
                if (c != 0) return c;
                c = Id(a.Mesh).CompareTo(Id(b.Mesh));
                if (c != 0) return c;
                c = a.SubMesh.CompareTo(b.SubMesh);
                if (c != 0) return c;
                return x.CompareTo(y);
            }

            private static int Id(UnityEngine.Object o)
            {
                return o != null ? o.GetInstanceID() : 0;
            }
        }

        [HarmonyPatch(typeof(DepthCamera), nameof(DepthCamera.RenderDepth))]
        private static class DepthCamera_RenderDepth
        {
            /// <summary>
            /// Returning false skips RenderDepth. The original always runs when the throttle option
            /// is missing or off, or when there is no main camera.
            /// </summary>
            private static bool Prefix(DepthCamera __instance)
            {
                if (SkyDepthThrottleOn == null || !SkyDepthThrottleOn.Value) return true;

                Camera cam = Utils.GetMainCamera();
                if (cam == null) return true;

                // The anchor follows the local player if there is one, else the camera, raised by
                // the depth camera's m_offset.
                Vector3 anchor = (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : cam.transform.position)
                               + Vector3.up * __instance.m_offset;
                // Rounding to whole units lets small moves keep the same anchor. For example,
                // (10.4, 2.0, -3.6) and (10.2, 1.8, -3.5) both round to (10, 2, -4).
                anchor = new Vector3(Mathf.Round(anchor.x), Mathf.Round(anchor.y), Mathf.Round(anchor.z));
                // A render is skipped only while the rounded anchor is unchanged and less than 5
                // seconds have passed since the last render that ran. After 5 seconds it renders
                // again even without movement.
                if (anchor == s_lastDepthPos && Time.time - s_lastDepthTime < 5f)
                {
                    w_skyThrottled++;
                    return false;
                }
                // Only renders that run reset the position and the timer, so skipped calls never
                // extend the 5-second window.
                s_lastDepthPos = anchor;
                s_lastDepthTime = Time.time;
                return true;
            }

            private static void Postfix(DepthCamera __instance, bool __runOriginal)
            {
                if (!__runOriginal) return;   // throttled: the texture still holds the previous depth
                // Any exception from reading the camera, recording or sampling is logged at debug
                // level and swallowed, so it does not leave the postfix.
                try
                {
                    Camera c = F_DepthCam(__instance);
                    RecordSkyDepth(c, __instance.m_texture);
                    SkyCensus(c, __instance.m_texture);
                }
                catch (Exception e) { EasyBakeLog.Debug($"[Indirect] sky depth threw: {e.Message}"); }
            }
        }

        private struct CasterKeyT : IEquatable<CasterKeyT>
        {
            public int Mesh, SubMesh, Shader, Material, Cull;
            public bool AlphaTest;
            /// <summary>
            /// Equality compares all six fields, so each of them is part of the key.
            /// </summary>
            public bool Equals(CasterKeyT o)
            {
                return Mesh == o.Mesh && SubMesh == o.SubMesh && Shader == o.Shader && Material == o.Material
                    && Cull == o.Cull && AlphaTest == o.AlphaTest;
            }
            public override bool Equals(object o)
            {
                return o is CasterKeyT k && Equals(k);
            }
            /// <summary>
            /// Mixes the fields with multiply-by-397 and XOR, wrapping on overflow, then doubles
            /// the result and puts AlphaTest in the low bit. Two keys that differ only in AlphaTest
            /// therefore always hash differently.
            /// </summary>
            public override int GetHashCode()
            {
                int h = Mesh;
                h = h * 397 ^ SubMesh;
                h = h * 397 ^ Shader;
                h = h * 397 ^ Material;
                h = h * 397 ^ Cull;
                return h * 2 + (AlphaTest ? 1 : 0);
            }
        }

        /// <summary>
        /// Owns the native arrays given to StagePrepJob. Job must be completed before Out is read
        /// or the arrays are disposed, as Unity's job system requires.
        /// </summary>
        private sealed class GroupStage
        {
            public ZoneInstanceGroup Group;
            public int Version;
            public int N;
            public int Entries;
            public int Cursor;
            public int ScheduledFrame;
            public int Adds;
            public bool LodParts;
            public bool JobDone;
            public Batch[] Batches;
            public Vector3 CtxPos;
            public NativeArray<Matrix4x4> M;
            public NativeArray<StageLane> Lanes;
            public NativeArray<StageOut> Out;
            public NativeArray<int> Slot;
            public JobHandle Job;
        }

        // One element per (lane, instance): element e covers lane e / N, instance e % N.
        private struct StagePrepJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Matrix4x4> M;
            [ReadOnly] public NativeArray<StageLane> Lanes;
            public int N;
            public NativeArray<StageOut> Out;

            /// <summary>
            /// Element e maps to lane e / N and instance e - lane * N. For example, with N = 4, e =
            /// 9 is lane 2, instance 1. N must be positive whenever any element runs.
            /// </summary>
            public void Execute(int e)
            {
                int laneIndex = e / N;
                int inst = e - laneIndex * N;
                StageLane lane = Lanes[laneIndex];
                // A nonzero PartOffset multiplies the instance matrix by PartFromFirst on the
                // right. With zero, the matrix is used unchanged.
                Matrix4x4 src = lane.PartOffset != 0 ? M[inst] * lane.PartFromFirst : M[inst];

                Matrix4x4 world;
                Vector4 lodWorld;
                // Kind 0 also applies LodFromFirst. When Size is positive, the LOD sphere is
                // RefFirst carried through src, with Size as w; otherwise the LOD vector stays
                // zero. Other kinds use src as the world matrix and get their LOD vector from
                // LodWorld.
                if (lane.Kind == 0)
                {
                    world = src * lane.LodFromFirst;
                    lodWorld = Vector4.zero;
                    if (lane.Size > 0f)
                    {
                        Vector3 r = src.MultiplyPoint3x4(lane.RefFirst);
                        lodWorld = new Vector4(r.x, r.y, r.z, lane.Size);
                    }
                }
                else
                {
                    world = src;
                    lodWorld = LodWorld(lane.Lod, world);
                }

                var o = new StageOut { Src = src, LodWorld = lodWorld };
                // When StageBadMath returns nonzero, the element gets flag 1 and returns before
                // the inverse and bounds are computed. Only Src and LodWorld are filled; every
                // other output field keeps its default.
                if (StageBadMath(lane.LocalBounds, world, out bool flat) != 0)
                {
                    o.Flags = 1;
                    Out[e] = o;
                    return;
                }
                if (flat) o.Flags |= 2;

                // Flag 4 is added, without stopping, when |determinant| is below 1e-12 or any of
                // the first three rows of world or of its inverse fails Finite. The instance data
                // is still written after that.
                Matrix4x4 inv = world.inverse;
                if (Mathf.Abs(world.determinant) < 1e-12f
                    || !Finite(world.GetRow(0)) || !Finite(world.GetRow(1)) || !Finite(world.GetRow(2))
                    || !Finite(inv.GetRow(0)) || !Finite(inv.GetRow(1)) || !Finite(inv.GetRow(2)))
                {
                    o.Flags |= 4;
                }

                // These are the squared lengths of the three basis columns, and SqScale keeps the
                // largest. A matrix that scales x by 2 and y and z by 1 gives 4.
                float sx = new Vector3(world.m00, world.m10, world.m20).sqrMagnitude;
                float sy = new Vector3(world.m01, world.m11, world.m21).sqrMagnitude;
                float sz = new Vector3(world.m02, world.m12, world.m22).sqrMagnitude;
                o.SqScale = Mathf.Max(sx, Mathf.Max(sy, sz));
                // Only the top three rows of the world matrix (O) and of its inverse (W) are
                // stored; the fourth rows are not kept.
                o.G = new GpuInstance
                {
                    O0 = world.GetRow(0), O1 = world.GetRow(1), O2 = world.GetRow(2),
                    W0 = inv.GetRow(0), W1 = inv.GetRow(1), W2 = inv.GetRow(2)
                };
                // Column 3 holds the translation; its w is dropped in the conversion to Vector3.
                o.Pos = world.GetColumn(3);

                // Per-instance lanes take their start and end distances from LodDistances. CellEnd
                // keeps the end only when the LOD size is positive and the end is below 65504;
                // otherwise it is 0.
                if (lane.PerInst != 0)
                {
                    LodDistances(lodWorld, lane.LodStart, lane.LodEnd, out float start, out float end);
                    o.CellStart = start;
                    o.EndDist = end;
                    o.CellEnd = lodWorld.w > 0f && end < 65504f ? end : 0f;
                }
                else
                {
                    // Batch lanes divide the LOD size by the batch distances. For example, size 8
                    // with BatchEnd 0.02 gives CellEnd 400. A BatchEnd of 0, a BatchStart of 0 or
                    // float.MaxValue, or a size of 0 or less gives 0.
                    o.CellEnd = lane.BatchEnd > 0f && lodWorld.w > 0f ? lodWorld.w / lane.BatchEnd : 0f;
                    o.CellStart = lane.BatchStart > 0f && lane.BatchStart < float.MaxValue && lodWorld.w > 0f
                        ? lodWorld.w / lane.BatchStart : 0f;
                }

                o.Wb = TransformBounds(lane.LocalBounds, world);
                Out[e] = o;
            }
        }

        private sealed class WoTile
        {
            public WaterVolume Volume;
            public MeshRenderer Renderer;
            public Bounds Slab;
            public int Occluded;
            public int Seen;
            public bool Hidden;
            public bool PriorForceOff;
            public bool WouldHide;
            public int WouldHideReads;
            public float SlabAt = -1f;
        }

        private sealed class WoRead
        {
            public int Count;
            public int Frame;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool Busy;
            /// <summary>
            /// Tiles starts as a fixed array of 256 null entries.
            /// </summary>
            public WoTile[] Tiles = new WoTile[256];
        }

        private sealed class CamCopy
        {
            public Material Mat;
            public float CopiedAt;
            public bool NoClip;
            public bool Dirty = true;
        }

        private sealed class CasterSlot
        {
            public CommandBuffer Cb;
            public Light Light;
            public ShadowMapPass Pass;
            public int LightIndex;
            public int RecCount;
            public bool Bias;
            public int Parked;
            public bool SigOk;
            public Vector4 SigSphere;
            public Vector4 SigCone;
            public Vector4 SigSin;
            public int SigEpoch;
            public int SigNb;
            public bool SigMerge;
            public int[] SigLeader;
            public int Face = -1;
            public bool[] Rec = new bool[0];
        }

        private sealed class GpuRead
        {
            public byte[] Vertex;
            public byte[] Index;
            public string Error;
            public int Stride;
            public int Offset;
            public int VertexCount;
            public IndexFormat Format;
            public ulong Hash;
        }

        private enum CtxKind : byte
        {
            None = 0, Group = 1, Covered = 2, CoveredPart = 3
        }

        /// <summary>
        /// Each Vector3 is followed by a uint, making 16-byte groups: Center with VisibleOffset,
        /// Extents with Flags, then Lod, then the four 4-byte fields with Pad. That comes to 64
        /// bytes in all.
        /// </summary>
        private struct GpuBatch
        {
            public Vector3 Center;
            public uint VisibleOffset;
            public Vector3 Extents;
            public uint Flags;
            public Vector4 Lod;
            public float StartHeight;
            public float EndHeight;
            public uint Capacity;
            public uint Pad;
        }

        /// <summary>
        /// Six Vector4 rows, 96 bytes. StagePrepJob fills the O rows from the world matrix and the
        /// W rows from its inverse.
        /// </summary>
        private struct GpuInstance
        {
            public Vector4 O0;
            public Vector4 O1;
            public Vector4 O2;
            public Vector4 W0;
            public Vector4 W1;
            public Vector4 W2;
        }

        /// <summary>
        /// Both fields share offset 0, so writing one and reading the other reinterprets the same 4
        /// bytes. For example, F = 1f reads back as I = 0x3F800000.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct IntFloat
        {
            [FieldOffset(0)] public int I;
            [FieldOffset(0)] public float F;
        }

        private struct OrientSample
        {
            public float Uv;
            public float UvX;
            public float EyeDepth;
        }

        private struct RegSample
        {
            public float U;
            public float V;
            public float Eye;
        }

        private struct SkySample
        {
            public Vector2 Uv;
            public float Expect;
            public bool Indirect;
        }

        private struct StRow
        {
            public int Prefab;
            public int Adds;
            public int Removes;
            public int Instances;
            public int Lanes;
            public long Ticks;
            public bool First;
            public bool Gc;
        }

        /// <summary>
        /// StagePrepJob reads Kind, PerInst and PartOffset only as zero or nonzero switches.
        /// </summary>
        private struct StageLane
        {
            public Matrix4x4 PartFromFirst;
            public Matrix4x4 LodFromFirst;
            public Vector4 Lod;
            public Vector3 RefFirst;
            public float Size;
            public float LodStart;
            public float LodEnd;
            public float BatchStart;
            public float BatchEnd;
            public Bounds LocalBounds;
            public int Kind;
            public int PerInst;
            public int PartOffset;
        }

        private struct StageOut
        {
            public GpuInstance G;
            public Matrix4x4 Src;
            public Vector4 LodWorld;
            public Vector3 Pos;
            public Bounds Wb;
            public float CellStart;
            public float CellEnd;
            public float EndDist;
            public float SqScale;
            /// <summary>
            /// Bit 1 marks a StageBadMath failure, after which the rest of the element is left
            /// unset. Bit 2 marks a flat result, and bit 4 a near-singular or non-finite matrix.
            /// </summary>
            public int Flags;
        }
    }
}
