/*
 * Loads, per prefab id, the mesh data the far-building draw needs: positions, normals, tangents,
 * UVs and triangle lists for each opaque shell renderer and intact snow cap, plus each part's
 * matrix into prefab-root space. Get hands out only finished sources and queues unknown ids; Step
 * drains that queue within per-call and in-flight limits. Begin sends each source down the bake
 * path, a cached read (parsed off the main path when FarSourceAsync is on) or a live read from
 * readable meshes or GPU readback. These paths end in FinishCacheLoad or TryFinish, which drop
 * failed parts, compute shell bounds and tell FarBuildingDraw. Ready sources left unused are
 * released on a timer and read again when next asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BelriNia.EasyBake.Indirect;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
	// One source per prefab the far draw list wants: the heavy shell renderers of the prefab (LOD max level rule, same as the merge), each
	// mesh's vertices and the world->prefab-local matrix, so a placement transforms its corners on the worker thread. Placed pieces share
	// one read per prefab per run.
	internal static class FarBuildingSources
	{
		/// <summary>
		/// Every prefab id asked for, whether pending, reading, ready or failed; an entry being
		/// present is what stops Get from queueing the same id twice.
		/// </summary>
		private static readonly Dictionary<int, FarSource> s_sources = new Dictionary<int, FarSource>();
		/// <summary>
		/// Ids waiting for Step to begin their read; an id is enqueued when Get creates its source,
		/// and again by the bake hook.
		/// </summary>
		private static readonly Queue<int> s_pending = new Queue<int>();
		/// <summary>
		/// Idle ids are gathered here first and removed after the loop, because the dictionary
		/// cannot be changed while it is enumerated.
		/// </summary>
		private static readonly List<int> s_idleScratch = new List<int>();

		/// <summary>
		/// Outstanding async cache reads plus GPU readback groups (one per part, not one per
		/// buffer); Step starts nothing new while this is 16 or more.
		/// </summary>
		private static int s_inFlight;
		private static bool s_loggedGpu;
		private static bool s_loggedGpuOk;
		private static bool s_saidAsync;
		private static bool s_bakeHooked;
		/// <summary>
		/// Session totals, used only in the debug line of ReleaseIdle.
		/// </summary>
		private static int c_released;
		private static long c_releasedVerts;

		// Bumps when the read's shape changes.
		private const int CacheVersion = 3;

		/// <summary>
		/// Returns null until the source is Ready. The first call for an id creates and queues it;
		/// later calls keep returning null while it reads, and forever once it has failed, so
		/// callers use IsFailed to tell waiting from giving up. Each hit refreshes LastUsed.
		/// </summary>
		internal static FarSource Get(int prefab)
		{
			if (s_sources.TryGetValue(prefab, out FarSource existing))
			{
				if (existing.Ready)
				{
					// Stamped so the idle release keeps a source that is still in use.
					existing.LastUsed = Time.unscaledTime;
					return existing;
				}
				return null;
			}
			FarSource s = new FarSource { Prefab = prefab };
			s_sources[prefab] = s;
			s_pending.Enqueue(prefab);
			return null;
		}

		/// <summary>
		/// Unknown ids report false, the same as ids that are still reading.
		/// </summary>
		internal static bool IsFailed(int prefab)
		{
			return s_sources.TryGetValue(prefab, out FarSource s) && s.Failed;
		}

		/// <summary>
		/// The deadline is a Stopwatch timestamp. Example: 10 pending, 14 in flight, async on: the
		/// first Begin always runs, and later ones stop at 4 begun, at 16 in flight, or once the
		/// timestamp passes the deadline. In sync mode the deadline is ignored.
		/// </summary>
		internal static void Step(long deadline = long.MaxValue)
		{
			ReleaseIdle();
			int begun = 0;
			// At most four starts a call and sixteen reads in flight; past the first start, async mode also stops at the deadline.
			while (s_pending.Count > 0 && begun < 4 && s_inFlight < 16 && (begun == 0 || (!AsyncOn || System.Diagnostics.Stopwatch.GetTimestamp() < deadline)))
			{
				int prefab = s_pending.Dequeue();
				// An id whose source is gone from the map is dropped without counting toward the
				// four.
				if (s_sources.TryGetValue(prefab, out FarSource s))
				{
					Begin(s);
					begun++;
				}
			}
		}

		/// <summary>
		/// A missing config entry counts as off.
		/// </summary>
		private static bool AsyncOn => BelriNiaPlugin.FarSourceAsync != null && BelriNiaPlugin.FarSourceAsync.Value;

		// A ready source unused for this many minutes is dropped; it is read again from the far cache when next wanted.
		private const float IdleMinutes = 10f;
		private static float s_idleCheckAt;

		/// <summary>
		/// Runs at most once per 30 s of unscaled time. Ready, non-failed sources whose LastUsed is
		/// positive and older than 600 s are removed. Example: LastUsed 100, now 701, so the gap of
		/// 601 s exceeds 600 and the source is dropped.
		/// </summary>
		internal static void ReleaseIdle()
		{
			float now = Time.unscaledTime;
			if (now < s_idleCheckAt)
			{
				return;
			}
			// The timer advances even when the release setting is off, so turning it on takes
			// effect within 30 s.
			s_idleCheckAt = now + 30f;
			if (BelriNiaPlugin.FarSourceIdleRelease == null || !BelriNiaPlugin.FarSourceIdleRelease.Value)
			{
				return;
			}
			s_idleScratch.Clear();
			foreach (KeyValuePair<int, FarSource> e in s_sources)
			{
				FarSource s = e.Value;
				if (s.Ready && !s.Failed && s.LastUsed > 0f && now - s.LastUsed > IdleMinutes * 60f)
				{
					s_idleScratch.Add(e.Key);
				}
			}
			foreach (int id in s_idleScratch)
			{
				c_releasedVerts += s_sources[id].Vertices;
				s_sources.Remove(id);
				c_released++;
			}
			if (s_idleScratch.Count > 0 && EasyBakeLog.DebugOn())
			{
				EasyBakeLog.Debug($"[FarBuildings] idle far sources released: {s_idleScratch.Count} now ({c_released} this session, {c_releasedVerts:N0} vertices' arrays), {s_sources.Count} kept; unused for {IdleMinutes:0} min, read again from the far cache when needed");
			}
		}

		/// <summary>
		/// Bake prefabs come from FarBakeSources, not from ZNetScene. If their parts are not
		/// available yet, the source stays neither ready nor failed and is not queued; only the
		/// BakeReady hook below queues it again.
		/// </summary>
		private static void BeginBake(FarSource s)
		{
			if (!s_bakeHooked)
			{
				s_bakeHooked = true;
				FarBakeSources.BakeReady += id =>
				{
					// Only a source that is still unfinished and not already queued is reset and
					// queued again, so repeated BakeReady events cannot queue an id twice.
					if (s_sources.TryGetValue(id, out FarSource b) && !b.Ready && !s_pending.Contains(id))
					{
						b.Parts.Clear();
						b.Failed = false;
						b.Closed = false;
						s_pending.Enqueue(id);
					}
				};
			}
			FarBakeSources.TryGetName(s.Prefab, out string bakeName);
			s.Name = "VA_BakeParent " + bakeName;
			if (!FarBakeSources.TryGetParts(s.Prefab, out Mesh[] bmesh, out Material[][] bmats))
			{
				return;
			}
			List<Mesh> keep = new List<Mesh>();
			for (int i = 0; i < bmesh.Length; i++)
			{
				Mesh m = bmesh[i];
				Material[] mats = bmats[i];
				if (m == null || mats == null || mats.Length == 0)
				{
					continue;
				}
				// A part counts as opaque only when every material is non-null with a render queue
				// of 2500 or lower; a single transparent material drops the whole mesh.
				bool opaque = true;
				foreach (Material mt in mats)
				{
					if (mt == null || mt.renderQueue > 2500)
					{
						opaque = false;
						break;
					}
				}
				if (!opaque)
				{
					continue;
				}
				// Parts and keep grow together, so Parts[i] pairs with keep[i] below. Bake parts
				// use the identity matrix, so their vertices are taken as already being in the
				// source's space.
				s.Parts.Add(new FarPart { Local = Matrix4x4.identity, Mats = mats, IsCap = false });
				keep.Add(m);
			}
			// A bake with no opaque part is closed as failed and is never queued again by this
			// method.
			if (keep.Count == 0)
			{
				s.Failed = true;
				s.Closed = true;
				EasyBakeLog.Debug($"[FarBuildings] bake '{bakeName}': no opaque part; not drawn far away");
				return;
			}
			for (int i = 0; i < keep.Count; i++)
			{
				FarPart part = s.Parts[i];
				Mesh m = keep[i];
				// Readable meshes finish here at once; unreadable ones finish later in a readback
				// callback, which calls TryFinish again.
				if (m.isReadable)
				{
					ReadCpu(m, part);
					part.Ready = true;
					FarBuildings.S.MeshCpu++;
				}
				else
				{
					FarBuildings.S.MeshGpu++;
					ReadGpu(m, part, s);
				}
			}
			// Returns early while any GPU part is pending. Bake sources are never written to the
			// far cache.
			TryFinish(s);
		}

		private static void Begin(FarSource s)
		{
			if (FarBakeSources.IsBake(s.Prefab))
			{
				BeginBake(s);
				return;
			}
			// Without a ZNetScene or a prefab for this id, the source fails and is never retried.
			GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(s.Prefab) : null;
			if (prefab == null)
			{
				s.Failed = true;
				return;
			}
			s.Name = prefab.name;
			List<MeshRenderer> picked = PickRenderers(prefab);
			if (picked.Count == 0)
			{
				s.Failed = true;
				return;
			}
			int shellCount = picked.Count;
			// Caps go after the shell, so index shellCount and above mark cap parts. This order
			// also has to match the live read's picked[i] ↔ Parts[i] pairing and the cached file's
			// part order.
			AddCapRenderers(prefab, picked);

			// The matrix that maps world space into this prefab's root's local space: a placement's world matrix times this gives prefab-local,
			// the space the shell meshes were read in.
			Matrix4x4 worldToRoot = prefab.transform.worldToLocalMatrix;
			for (int i = 0; i < picked.Count; i++)
			{
				MeshRenderer mr = picked[i];
				Material[] mats = mr.sharedMaterials;
				FarPart part = new FarPart
				{
					Local = worldToRoot * mr.transform.localToWorldMatrix,
					Mats = mats,
					IsCap = i >= shellCount
				};
				s.Parts.Add(part);
			}
			// Counts sources that have at least one cap part.
			if (picked.Count > shellCount)
			{
				CapSources++;
			}

			// The outer lambda does only file reading and parsing; the action it returns holds the
			// Unity-side work (FinishCacheLoad or ReadLive) and lowers s_inFlight.
			if (AsyncOn && FarCache.Enabled)
			{
				if (!s_saidAsync)
				{
					s_saidAsync = true;
					EasyBakeLog.Info("[FarBuildings] cached far meshes are read and parsed on the worker thread (FarSourceAsync).");
				}
				string key = CacheKey(s);
				// Raised before queueing and lowered in the returned action, so Step counts the
				// pending read.
				s_inFlight++;
				FarCache.Queue(() =>
				{
					bool ok = false;
					try
					{
						// Any exception from reading or parsing is treated as a cache miss.
						ok = FarCache.TryRead(FarCacheScope.Global, "far-meshes", key, out byte[] cached) && cached != null && ParseCached(s, cached);
					}
					catch (Exception)
					{
						ok = false;
					}
					if (!ok)
					{
						// ParseCached can leave earlier parts marked Ready with arrays filled, so
						// they are cleared before the live read reuses them.
						ResetParts(s);
					}
					return () =>
					{
						s_inFlight--;
						if (ok)
						{
							FinishCacheLoad(s);
							return;
						}
						// No entry for this set, or an unreadable one; the live read below rewrites it.
						ReadLive(s, picked);
					};
				});
				return;
			}
			// Sync path: the same cache read runs inline, then falls back to the live read.
			if (TryLoadCached(s))
			{
				FinishCacheLoad(s);
				return;
			}
			ReadLive(s, picked);
		}

		private static void FinishCacheLoad(FarSource s)
		{
			// Closed is set first so a later TryFinish call for this source does nothing. A cache
			// hit is not written again.
			s.Closed = true;
			// A part recorded as unreadable for this mod set costs the next run nothing; the others are served as before.
			s.Parts.RemoveAll(p => p.Failed);
			// With no part left, the source is failed for good and Get returns null for it.
			if (s.Parts.Count == 0)
			{
				s.Failed = true;
				EasyBakeLog.Debug($"[FarBuildings] {s.Name}: recorded as unreadable for this mod set; its meshes are left alone and it is not drawn far away.");
				return;
			}
			FarBuildings.S.MeshCached++;
			Finish(s);
		}

		/// <summary>
		/// Relies on picked and s.Parts having the same order and length, as Begin builds them.
		/// Missing meshes fail their part without stopping the others.
		/// </summary>
		private static void ReadLive(FarSource s, List<MeshRenderer> picked)
		{
			for (int i = 0; i < picked.Count; i++)
			{
				FarPart part = s.Parts[i];
				MeshRenderer mr = picked[i];
				MeshFilter f = mr != null ? mr.GetComponent<MeshFilter>() : null;
				Mesh m = f != null ? f.sharedMesh : null;
				if (m == null)
				{
					part.Failed = true;
					continue;
				}
				if (m.isReadable)
				{
					ReadCpu(m, part);
					part.Ready = true;
					FarBuildings.S.MeshCpu++;
					continue;
				}
				FarBuildings.S.MeshGpu++;
				if (!s_loggedGpu)
				{
					s_loggedGpu = true;
					EasyBakeLog.Info($"[FarBuildings] reading non-readable far meshes once from the GPU (first: {s.Name}); counts in the Timing log line, each is cached. Raw flags on shared meshes: {(NoRawFlags ? "left alone" : "set (FarMeshReadNoRawFlags off)")}.");
				}
				// Each unreadable mesh is read from the GPU at most once per source; the result is
				// written to the cache by TryFinish if every part succeeds.
				ReadGpu(m, part, s);
			}
			TryFinish(s);
		}

		/// <summary>
		/// A missing config entry counts as on, so the raw flags are left alone by default.
		/// </summary>
		private static bool NoRawFlags => BelriNiaPlugin.FarMeshReadNoRawFlags == null || BelriNiaPlugin.FarMeshReadNoRawFlags.Value;

		// Finalisation: once every part has read, the file (unless any part had to be left alone) and the bounds.
		private static void TryFinish(FarSource s)
		{
			// Each GPU callback and each read path calls this, and Closed makes the finalisation
			// run once.
			if (s.Closed)
			{
				return;
			}
			foreach (FarPart p in s.Parts)
			{
				// Returns while any part is neither Ready nor Failed. Example: 3 parts with one
				// readback pending gives an early return, and the callback's own call finishes the
				// source.
				if (!p.Ready && !p.Failed)
				{
					return;
				}
			}
			s.Closed = true;
			bool anyFailed = false;
			foreach (FarPart p in s.Parts)
			{
				if (p.Failed)
				{
					anyFailed = true;
				}
			}
			// The file is written only when every part read, so a partial result is never stored
			// and the next run retries the failed parts.
			if (!anyFailed && !FarBakeSources.IsBake(s.Prefab))
			{
				SaveCached(s);
			}
			s.Parts.RemoveAll(p => p.Failed);
			if (s.Parts.Count == 0)
			{
				s.Failed = true;
				// ReadbackFails counts sources, not parts.
				FarBuildings.S.ReadbackFails++;
				EasyBakeLog.Debug($"[FarBuildings] no far mesh could be read for {s.Name}; it is not drawn far away.");
				return;
			}
			Finish(s);
		}

		private static void Finish(FarSource s)
		{
			// The vertex total includes cap parts; only the bounds below skip them.
			int verts = 0;
			foreach (FarPart p in s.Parts)
			{
				verts += p.Pos.Length;
			}
			bool haveBounds = false;
			Bounds local = default;
			foreach (FarPart p in s.Parts)
			{
				if (p.IsCap || p.Pos == null)
				{
					continue; // the bounds come from the shell alone
				}
				foreach (Vector3 v in p.Pos)
				{
					// Bounds are in prefab-root space via each part's matrix. Example: vertex
					// (1,0,0) with a Local that translates by (0,2,0) adds (1,2,0). If only caps
					// remain, HasBounds stays false.
					Vector3 w = p.Local.MultiplyPoint3x4(v);
					if (!haveBounds)
					{
						local = new Bounds(w, Vector3.zero);
						haveBounds = true;
					}
					else
					{
						local.Encapsulate(w);
					}
				}
			}
			s.LocalBounds = local;
			s.HasBounds = haveBounds;
			s.Vertices = verts;
			// Ready and LastUsed are set only after the arrays and bounds are complete, because
			// Get hands the source out as soon as Ready is true.
			s.Ready = true;
			s.LastUsed = UnityEngine.Time.unscaledTime;
			if (FarBakeSources.IsBake(s.Prefab))
			{
				EasyBakeLog.Info($"[FarBuildings] bake source served: '{s.Name}' ({s.Parts.Count} part(s), {verts:N0} vertices) from FAP; its placements are drawn far from the next far job");
			}
			FarBuildingDraw.OnSourceReady(s.Prefab);
		}

		// The MAX-level renderers of the prefab's LOD group with a mesh and opaque materials; group-free prefabs fall back to every active
		// renderer minus WearNTear's worn/broken/wet states. Shared with the merge, so the far draw and the always-on view agree on what
		// a piece looks like.
		internal static List<MeshRenderer> PickRenderers(GameObject prefab)
		{
			// Pick order is renderer order, which the part order and cached file depend on.
			List<MeshRenderer> picked = new List<MeshRenderer>();
			WearNTear wnt = prefab.GetComponent<WearNTear>();
			int caps = 0;
			LODGroup group = prefab.GetComponentInChildren<LODGroup>(true);
			if (group != null)
			{
				LOD[] lods = group.GetLODs();
				if (lods.Length > 0)
				{
					// Only the last LOD entry is used. This branch checks neither active state nor
					// the worn, broken and wet objects, and it falls through to the full scan only
					// if it picked nothing.
					foreach (Renderer rr in lods[lods.Length - 1].renderers)
					{
						if (rr is MeshRenderer mr && Usable(mr))
						{
							if (UnderCap(mr.transform, wnt))
							{
								caps++;
							}
							else
							{
								picked.Add(mr);
							}
						}
					}
				}
				if (picked.Count > 0)
				{
					NoteCaps(prefab, caps);
					return picked;
				}
			}
			// The full scan includes inactive children and then rejects those with an inactive
			// ancestor below the root.
			foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
			{
				if (!Usable(mr) || !ActiveInPrefab(mr.transform, prefab.transform))
				{
					continue;
				}
				if (wnt != null && (Under(mr.transform, wnt.m_worn) || Under(mr.transform, wnt.m_broken) || Under(mr.transform, wnt.m_wet)))
				{
					continue;
				}
				if (UnderCap(mr.transform, wnt))
				{
					caps++;
					continue;
				}
				picked.Add(mr);
			}
			NoteCaps(prefab, caps);
			return picked;
		}

		// Snow caps (WearNTear m_snow/m_snowWorn/m_snowBroken) stay out of the shell list and are counted instead.
		internal static bool UnderCap(Transform t, WearNTear wnt)
		{
			if (wnt == null)
			{
				return false;
			}
			return wnt.m_snow != null && Under(t, wnt.m_snow.gameObject)
				|| wnt.m_snowWorn != null && Under(t, wnt.m_snowWorn.gameObject)
				|| wnt.m_snowBroken != null && Under(t, wnt.m_snowBroken.gameObject);
		}

		private static void NoteCaps(GameObject prefab, int caps)
		{
			if (caps <= 0)
			{
				return;
			}
			CapsSkipped += caps;
		}

		/// <summary>
		/// Running totals of skipped cap renderers and of sources given cap parts.
		/// </summary>
		internal static int CapsSkipped;
		internal static int CapSources;

		// The opaque renderers of the intact snow cap, appended after the shell so they become parts flagged as caps.
		internal static void AddCapRenderers(GameObject prefab, List<MeshRenderer> into)
		{
			// Only the intact snow object is used. Unlike Usable, this does not look at whether a
			// renderer is enabled or active; it only requires a non-empty mesh and opaque
			// materials.
			WearNTear wnt = prefab.GetComponent<WearNTear>();
			if (wnt == null || wnt.m_snow == null)
			{
				return;
			}
			foreach (MeshRenderer mr in wnt.m_snow.GetComponentsInChildren<MeshRenderer>(true))
			{
				MeshFilter f = mr != null ? mr.GetComponent<MeshFilter>() : null;
				if (f == null || f.sharedMesh == null || f.sharedMesh.vertexCount == 0)
				{
					continue;
				}
				bool opaque = true;
				foreach (Material mt in mr.sharedMaterials)
				{
					if (mt == null || mt.renderQueue > 2500)
					{
						opaque = false;
						break;
					}
				}
				if (opaque)
				{
					into.Add(mr);
				}
			}
		}

		private static bool Usable(MeshRenderer mr)
		{
			// A renderer disabled by the coverage system still counts, so the far draw keeps
			// pieces that coverage has hidden.
			bool shownOrCut = mr != null && (mr.enabled || Indirect.Coverage.CoveredObject.HiddenByCoverage(mr));
			if (!shownOrCut)
			{
				return false;
			}
			MeshFilter f = mr.GetComponent<MeshFilter>();
			if (f == null || f.sharedMesh == null || f.sharedMesh.vertexCount == 0)
			{
				return false;
			}
			// Any transparent or missing material rejects the renderer; an empty material array
			// passes.
			foreach (Material mt in mr.sharedMaterials)
			{
				if (mt == null || mt.renderQueue > 2500)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Walks up from t. Any inactive object below the root rejects it; the root's own
		/// activeSelf is not checked. A transform outside root returns true once its ancestors are
		/// all active.
		/// </summary>
		internal static bool ActiveInPrefab(Transform t, Transform root)
		{
			while (t != null)
			{
				if (!t.gameObject.activeSelf && t != root)
				{
					return false;
				}
				if (t == root)
				{
					return true;
				}
				t = t.parent;
			}
			return true;
		}

		/// <summary>
		/// True when t is state's transform or below it; a null state matches nothing.
		/// </summary>
		private static bool Under(Transform t, GameObject state)
		{
			if (state == null)
			{
				return false;
			}
			Transform s = state.transform;
			while (t != null)
			{
				if (t == s)
				{
					return true;
				}
				t = t.parent;
			}
			return false;
		}

		// Bounds of the picked renderers in the prefab's own local space (same space the parts are read in), for the accept test.
		internal static Bounds LocalBounds(GameObject prefab)
		{
			// Uses the eight corners of each mesh's bounds box rather than its vertices, so the
			// result can be larger than the one Finish computes. Cap renderers are not included.
			// With no renderer picked, it returns a default (zero) Bounds.
			Matrix4x4 worldToRoot = prefab.transform.worldToLocalMatrix;
			bool have = false;
			Bounds b = default;
			foreach (MeshRenderer mr in PickRenderers(prefab))
			{
				Bounds local = mr.GetComponent<MeshFilter>().sharedMesh.bounds;
				Matrix4x4 m = worldToRoot * mr.transform.localToWorldMatrix;
				for (int i = 0; i < 8; i++)
				{
					// Bits of i choose the sign per axis. Example: i = 5 (binary 101) gives center
					// + (ex, -ey, ez).
					Vector3 c = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
					Vector3 w = m.MultiplyPoint3x4(c);
					if (!have)
					{
						b = new Bounds(w, Vector3.zero);
						have = true;
					}
					else
					{
						b.Encapsulate(w);
					}
				}
			}
			return b;
		}

		// Readable mesh: its arrays directly; a missing channel is filled with zeros.
		private static void ReadCpu(Mesh mesh, FarPart part)
		{
			part.Pos = mesh.vertices;
			part.Nrm = mesh.normals;
			// A channel whose length differs from the vertex count is replaced by zeros, so
			// Decode, SaveCached and the draw can index every array by vertex.
			if (part.Nrm == null || part.Nrm.Length != part.Pos.Length)
			{
				part.Nrm = new Vector3[part.Pos.Length];
			}
			part.Tan = mesh.tangents;
			if (part.Tan == null || part.Tan.Length != part.Pos.Length)
			{
				part.Tan = new Vector4[part.Pos.Length];
			}
			part.Uv = mesh.uv;
			if (part.Uv == null || part.Uv.Length != part.Pos.Length)
			{
				part.Uv = new Vector2[part.Pos.Length];
			}
			part.Sub = new int[mesh.subMeshCount][];
			for (int s = 0; s < mesh.subMeshCount; s++)
			{
				// Non-triangle submeshes keep their slot with an empty list, so submesh indices
				// still line up with the material array.
				part.Sub[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : new int[0];
			}
		}

		// Non-readable mesh: the vertex buffers and the index buffer read back from the GPU. Unless FarMeshReadNoRawFlags is on,
		// GraphicsBuffer.Target.Raw is added to the mesh's vertex and index buffers first.
		private static void ReadGpu(Mesh mesh, FarPart part, FarSource s)
		{
			// When the probe defers the read, a failure inside the deferred body produces no
			// readback callback. TryFinish is therefore called here; the Contains check skips a
			// part that is already out of the source.
			if (!NoRawFlags && EbmIndirect.RawProbeWanted(mesh))
			{
				EbmIndirect.RawProbeBefore(mesh, () =>
				{
					ReadGpuBody(mesh, part, s);
					if (part.Failed && s.Parts.Contains(part))
					{
						TryFinish(s);
					}
				});
				return;
			}
			ReadGpuBody(mesh, part, s);
		}

		private static void ReadGpuBody(Mesh mesh, FarPart part, FarSource s)
		{
			GraphicsBuffer[] vbs = null;
			GraphicsBuffer ib = null;
			// Records that s_inFlight was raised, so the catch below lowers it again.
			bool queued = false;
			try
			{
				int n = mesh.vertexCount;
				if (!mesh.HasVertexAttribute(VertexAttribute.Position))
				{
					part.Failed = true;
					return;
				}
				// The flags go on before the buffers are fetched below.
				if (!NoRawFlags)
				{
					mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
					mesh.indexBufferTarget |= GraphicsBuffer.Target.Raw;
				}
				int strideCount = mesh.vertexBufferCount;
				vbs = new GraphicsBuffer[strideCount];
				for (int i = 0; i < strideCount; i++)
				{
					vbs[i] = mesh.GetVertexBuffer(i);
				}
				ib = mesh.GetIndexBuffer();
				bool ok = ib != null;
				foreach (GraphicsBuffer b in vbs)
				{
					if (b == null)
					{
						ok = false;
					}
				}
				// A missing buffer fails the part at once, and every buffer already fetched is
				// disposed.
				if (!ok)
				{
					Release(vbs, ib);
					part.Failed = true;
					return;
				}
				byte[][] data = new byte[strideCount][];
				// One readback per vertex stream plus one for the indices; whichever lands last decodes the part and finishes the source.
				int left = strideCount + 1;
				bool failed = false;
				s_inFlight++;
				queued = true;
				for (int i = 0; i < strideCount; i++)
				{
					int stream = i;
					GraphicsBuffer gb = vbs[i];
					// The slot is cleared so the catch's Release cannot dispose a buffer that a
					// pending callback now owns; each callback disposes its own.
					vbs[i] = null;
					AsyncGPUReadback.Request(gb, req =>
					{
						try
						{
							if (req.hasError)
							{
								failed = true;
							}
							else
							{
								data[stream] = req.GetData<byte>(0).ToArray();
							}
						}
						catch (Exception e)
						{
							failed = true;
							EasyBakeLog.Debug($"[FarBuildings] {s.Name}: vertex read failed: {e.Message}");
						}
						gb.Dispose();
						// Whether or not this stream failed, the last callback closes the part, so
						// TryFinish always runs once for it.
						if (--left == 0)
						{
							s_inFlight--;
							if (failed)
							{
								part.Failed = true;
								TryFinish(s);
								return;
							}
							try
							{
								Decode(mesh, n, data, part);
								part.Ready = true;
								if (!s_loggedGpuOk)
								{
									s_loggedGpuOk = true;
									EasyBakeLog.Info($"[FarBuildings] first far mesh read from the GPU landed ({s.Name}, {n} vertices; Raw flags {(NoRawFlags ? "left alone" : "set")}).");
								}
							}
							catch (Exception e)
							{
								part.Failed = true;
								EasyBakeLog.Debug($"[FarBuildings] {s.Name}: decode failed: {e.Message}");
							}
							TryFinish(s);
						}
					});
				}
				GraphicsBuffer ibLocal = ib;
				// Cleared for the same reason as the vertex slots.
				ib = null;
				AsyncGPUReadback.Request(ibLocal, req =>
				{
					try
					{
						if (req.hasError)
						{
							failed = true;
						}
						else
						{
							byte[] ibData = req.GetData<byte>(0).ToArray();
							bool idx16 = mesh.indexFormat == IndexFormat.UInt16;
							part.Sub = new int[mesh.subMeshCount][];
							for (int s2 = 0; s2 < mesh.subMeshCount; s2++)
							{
								SubMeshDescriptor d = mesh.GetSubMesh(s2);
								if (d.topology != MeshTopology.Triangles)
								{
									part.Sub[s2] = new int[0];
									continue;
								}
								int[] tris = new int[d.indexCount];
								for (int i = 0; i < d.indexCount; i++)
								{
									int at = d.indexStart + i;
									// Example: indexStart 30 with 16-bit indices reads bytes
									// 60–61. baseVertex is added so the indices point straight
									// into the decoded vertex arrays.
									int k = idx16 ? BitConverter.ToUInt16(ibData, at * 2) : (int)BitConverter.ToUInt32(ibData, at * 4);
									tris[i] = k + d.baseVertex;
								}
								part.Sub[s2] = tris;
							}
						}
					}
					catch (Exception e)
					{
						failed = true;
						EasyBakeLog.Debug($"[FarBuildings] {s.Name}: index read failed: {e.Message}");
					}
					ibLocal.Dispose();
					if (--left == 0)
					{
						s_inFlight--;
						if (failed)
						{
							part.Failed = true;
							TryFinish(s);
							return;
						}
						try
						{
							Decode(mesh, n, data, part);
							part.Ready = true;
							if (!s_loggedGpuOk)
							{
								s_loggedGpuOk = true;
								EasyBakeLog.Info($"[FarBuildings] first far mesh read from the GPU landed ({s.Name}, {n} vertices; Raw flags {(NoRawFlags ? "left alone" : "set")}).");
							}
						}
						catch (Exception e)
						{
							part.Failed = true;
							EasyBakeLog.Debug($"[FarBuildings] {s.Name}: decode failed: {e.Message}");
						}
						TryFinish(s);
					}
				});
			}
			catch (Exception e)
			{
				Release(vbs, ib);
				part.Failed = true;
				if (queued)
				{
					s_inFlight--;
				}
				EasyBakeLog.Debug($"[FarBuildings] {s.Name}: GPU read not possible: {e.Message}");
			}
		}

		/// <summary>
		/// Skips null entries, which are buffers already handed to a callback.
		/// </summary>
		private static void Release(GraphicsBuffer[] vbs, GraphicsBuffer ib)
		{
			if (vbs != null)
			{
				foreach (GraphicsBuffer b in vbs)
				{
					b?.Dispose();
				}
			}
			ib?.Dispose();
		}

		/// <summary>
		/// Absent normal, tangent or UV channels stay zero; Position is present because ReadGpuBody
		/// checked it before reading.
		/// </summary>
		private static void Decode(Mesh mesh, int n, byte[][] data, FarPart part)
		{
			part.Pos = new Vector3[n];
			part.Nrm = new Vector3[n];
			part.Tan = new Vector4[n];
			part.Uv = new Vector2[n];
			// Each value comes as a Vector4; assigning it to a Vector3 or Vector2 element drops
			// the extra components.
			ReadAttr(mesh, data, VertexAttribute.Position, n, (i, v) => part.Pos[i] = v);
			if (mesh.HasVertexAttribute(VertexAttribute.Normal))
			{
				ReadAttr(mesh, data, VertexAttribute.Normal, n, (i, v) => part.Nrm[i] = v);
			}
			if (mesh.HasVertexAttribute(VertexAttribute.Tangent))
			{
				ReadAttr(mesh, data, VertexAttribute.Tangent, n, (i, v) => part.Tan[i] = v);
			}
			if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0))
			{
				ReadAttr(mesh, data, VertexAttribute.TexCoord0, n, (i, v) => part.Uv[i] = v);
			}
		}

		/// <summary>
		/// Byte address = vertex × stride + offset + component × component size. Example: stride
		/// 32, offset 12, Float32, vertex 3, component 1 gives 96 + 12 + 4 = 112. Components past
		/// four are ignored; missing ones stay zero.
		/// </summary>
		private static void ReadAttr(Mesh mesh, byte[][] data, VertexAttribute a, int n, Action<int, Vector4> set)
		{
			int stream = mesh.GetVertexAttributeStream(a);
			int offset = mesh.GetVertexAttributeOffset(a);
			int stride = mesh.GetVertexBufferStride(stream);
			int dim = mesh.GetVertexAttributeDimension(a);
			VertexAttributeFormat fmt = mesh.GetVertexAttributeFormat(a);
			byte[] buf = data[stream];
			int comp = FormatSize(fmt);
			for (int i = 0; i < n; i++)
			{
				int p = i * stride + offset;
				Vector4 v = default;
				for (int k = 0; k < dim && k < 4; k++)
				{
					v[k] = ReadComponent(buf, p + k * comp, fmt);
				}
				set(i, v);
			}
		}

		private static int FormatSize(VertexAttributeFormat f)
		{
			// Bytes per component: 4 for 32-bit formats, 2 for 16-bit, and 1 for everything else.
			return f == VertexAttributeFormat.Float32 || f == VertexAttributeFormat.UInt32 || f == VertexAttributeFormat.SInt32 ? 4 :
				f == VertexAttributeFormat.Float16 || f == VertexAttributeFormat.UNorm16 || f == VertexAttributeFormat.SNorm16
					|| f == VertexAttributeFormat.UInt16 || f == VertexAttributeFormat.SInt16 ? 2 : 1;
		}

		private static float ReadComponent(byte[] b, int at, VertexAttributeFormat f)
		{
			switch (f)
			{
				case VertexAttributeFormat.Float32:
					return BitConverter.ToSingle(b, at);
				case VertexAttributeFormat.Float16:
					return Mathf.HalfToFloat(BitConverter.ToUInt16(b, at));
				case VertexAttributeFormat.UNorm16:
					return BitConverter.ToUInt16(b, at) / 65535f;
				case VertexAttributeFormat.SNorm16:
					// Signed normalized values are clamped at -1 because the most negative integer
					// divided by the maximum falls slightly below -1, e.g. -32768 / 32767.
					return Mathf.Max(BitConverter.ToInt16(b, at) / 32767f, -1f);
				case VertexAttributeFormat.UNorm8:
					return b[at] / 255f;
				case VertexAttributeFormat.SNorm8:
					return Mathf.Max((sbyte)b[at] / 127f, -1f);
				case VertexAttributeFormat.UInt16:
					return BitConverter.ToUInt16(b, at);
				case VertexAttributeFormat.SInt16:
					return BitConverter.ToInt16(b, at);
				case VertexAttributeFormat.UInt8:
					return b[at];
				case VertexAttributeFormat.SInt8:
					return (sbyte)b[at];
				case VertexAttributeFormat.UInt32:
					return BitConverter.ToUInt32(b, at);
				case VertexAttributeFormat.SInt32:
					return BitConverter.ToInt32(b, at);
				// Unlisted formats decode as zero.
				default:
					return 0;
			}
		}

		// One string per game build and mod set: the meshes read for one combination must not be served to another.
		internal static string ModTag
		{
			get
			{
				// The dummy source's key is thrown away; only the tag it builds is used.
				if (s_cacheTag == null)
				{
					// Touching CacheKey with a harmless name builds the tag; cheaper than exposing a second computation path.
					CacheKey(new FarSource { Name = "" });
				}
				return s_cacheTag;
			}
		}

		private static string s_cacheTag;

		private static string CacheKey(FarSource s)
		{
			// The tag is built once per session, so a change to the plugin list only shows after a
			// restart. Each plugin's id@version string is folded character by character (xor, then
			// multiply) into 64 bits; the order of the plugin list also changes the result.
			if (s_cacheTag == null)
			{
				ulong fold = 1469598103934665603ul;
				foreach (KeyValuePair<string, BepInEx.PluginInfo> p in BepInEx.Bootstrap.Chainloader.PluginInfos)
				{
					string id = p.Key + "@" + p.Value?.Metadata?.Version;
					for (int i = 0; i < id.Length; i++)
					{
						fold ^= id[i];
						fold *= 0x100000001b3ul;
					}
				}
				s_cacheTag = Version.GetVersionString(false) + "|" + fold.ToString("X16");
			}
			// The key combines the source name, prefab id, tag and CacheVersion, so changing any
			// of them makes older files miss.
			return FarCache.Key(s.Name, s.Prefab, s_cacheTag, CacheVersion);
		}

		private static bool TryLoadCached(FarSource s)
		{
			// The part loop bails on the first mismatch without resetting; a cached file whose counts disagree must still end up unread.
			if (LoadCachedParts(s))
			{
				return true;
			}
			ResetParts(s);
			return false;
		}

		// Clears whatever a failed cache read left in the parts, so the live read starts clean.
		private static void ResetParts(FarSource s)
		{
			foreach (FarPart part in s.Parts)
			{
				part.Ready = part.Failed = false;
				part.Pos = part.Nrm = null;
				part.Tan = null;
				part.Uv = null;
				part.Sub = null;
			}
		}

		private static bool LoadCachedParts(FarSource s)
		{
			// A missing file and a null payload are both a miss.
			if (!FarCache.TryRead(FarCacheScope.Global, "far-meshes", CacheKey(s), out byte[] bytes) || bytes == null)
			{
				return false;
			}
			return ParseCached(s, bytes);
		}

		// The read + verify half, for the worker thread: touches nothing Unity; returns false with a field possibly half-filled, the caller
		// resets it.
		private static bool ParseCached(FarSource s, byte[] bytes)
		{
			try
			{
				using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false)))
				{
					if (r.ReadInt32() != CacheVersion || r.ReadInt32() != s.Parts.Count)
					{
						return false;
					}
					foreach (FarPart part in s.Parts)
					{
						int pv = r.ReadInt32();
						if (pv <= 0 || pv > 1 << 20)
						{
							return false;
						}
						part.Pos = new Vector3[pv];
						part.Nrm = new Vector3[pv];
						part.Tan = new Vector4[pv];
						part.Uv = new Vector2[pv];
						for (int i = 0; i < pv; i++)
						{
							part.Pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
							part.Nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
							part.Tan[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
							part.Uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
						}
						int ns = r.ReadInt32();
						if (ns < 0 || ns > 64)
						{
							return false;
						}
						part.Sub = new int[ns][];
						for (int ss = 0; ss < ns; ss++)
						{
							int tc = r.ReadInt32();
							if (tc < 0 || tc > 3 << 20)
							{
								return false;
							}
							part.Sub[ss] = new int[tc];
							for (int i = 0; i < tc; i++)
							{
								int idx = r.ReadInt32();
								if (idx < 0 || idx >= pv)
								{
									return false;
								}
								part.Sub[ss][i] = idx;
							}
						}
						part.Ready = true;
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Writes the same layout ParseCached reads. It needs every part's arrays non-null and as
		/// long as Pos, which ReadCpu and Decode ensure.
		/// </summary>
		private static void SaveCached(FarSource s)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (BinaryWriter w = new BinaryWriter(ms))
				{
					w.Write(CacheVersion);
					w.Write(s.Parts.Count);
					foreach (FarPart part in s.Parts)
					{
						w.Write(part.Pos.Length);
						for (int i = 0; i < part.Pos.Length; i++)
						{
							w.Write(part.Pos[i].x);
							w.Write(part.Pos[i].y);
							w.Write(part.Pos[i].z);
							w.Write(part.Nrm[i].x);
							w.Write(part.Nrm[i].y);
							w.Write(part.Nrm[i].z);
							w.Write(part.Tan[i].x);
							w.Write(part.Tan[i].y);
							w.Write(part.Tan[i].z);
							w.Write(part.Tan[i].w);
							w.Write(part.Uv[i].x);
							w.Write(part.Uv[i].y);
						}
						w.Write(part.Sub.Length);
						foreach (int[] tris in part.Sub)
						{
							w.Write(tris.Length);
							foreach (int idx in tris)
							{
								w.Write(idx);
							}
						}
					}
					FarCache.Write(FarCacheScope.Global, "far-meshes", CacheKey(s), ms.ToArray());
				}
			}
		}

		internal static void Clear()
		{
			s_sources.Clear();
			s_pending.Clear();
		}
	}
}
