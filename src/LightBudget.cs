/*
 * Decides which non-directional lights under build pieces render per-pixel and which are forced to
 * vertex lighting, keeping at most MaxPixel as pixel lights. Tick runs every half second of game
 * time: it rebuilds the light list on a timer, or sooner when the Harmony prefix/postfix pairs see
 * a fireplace, smelter or cooking-station lit object toggle, then ranks lights by camera distance
 * or estimated screen contribution. An 18/22 m hysteresis band and a 3 s hold limit flipping. Each
 * light's own mode and shadows are captured in s_states on first sight, and RestoreAll writes them
 * back when the feature is switched off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake
{
	[HarmonyLib.HarmonyPatch]
	internal static class LightBudget
	{
		private class State
		{
			/// <summary>
			/// Mode to restore and to use while pixel; a captured ForceVertex is stored as Auto so
			/// such a light can still be promoted.
			/// </summary>
			public LightRenderMode Mode;

			public LightShadows Shadows;

			/// <summary>
			/// True when a LightLod sits on the light or a parent; its shadows are then never
			/// written here.
			/// </summary>
			public bool LodOwnsShadows;

			/// <summary>
			/// Starts as pixel, so a newly seen light is judged against the wider 22 m leave range
			/// on its first rank.
			/// </summary>
			public bool Pixel = true;

			/// <summary>
			/// Time of the last flip; -999 lets a new light flip at once because time - Since is
			/// already past the 3 s hold.
			/// </summary>
			public float Since = -999f;
		}

		private const float EventRelistMinSeconds = 1f;

		/// <summary>
		/// Set by Compare when a lit object toggles and cleared after the next relist.
		/// </summary>
		private static bool s_lightsChanged;

		private static int s_fireEvents;

		private const float EnterRange = 18f;

		private const float LeaveRange = 22f;

		private const float HoldSeconds = 3f;

		private const float RankSeconds = 0.5f;

		private const float ListSeconds = 2f;

		private const float LogSeconds = 10f;

		private static float s_nextRank;

		private static float s_nextList;

		private static float s_nextLog;

		/// <summary>
		/// Flips counted since the last log line; reset at each 10 s log.
		/// </summary>
		private static int w_flips;

		/// <summary>
		/// Starts at -999 so the first event-triggered relist is not held back by the 1 s minimum
		/// gap.
		/// </summary>
		private static float s_lastRelist = -999f;

		private static bool s_ran;

		private static string s_lastLine;

		private const float ListFallback = 10f;

		private const float RankFallback = 2f;

		private static float s_listFallback;

		private static float s_rankFallback;

		/// <summary>
		/// True when the last rank left a light wanting to flip but held by its hold time; forces
		/// the next event-driven rank even if the camera is still.
		/// </summary>
		private static bool s_flipWaiting;

		/// <summary>
		/// Camera position at the last rank; event-driven mode skips ranking while the camera stays
		/// within 1 m of it.
		/// </summary>
		private static Vector3 s_rankEye;

		private static readonly Dictionary<Light, State> s_states = new Dictionary<Light, State>();

		private static readonly List<Light> s_pieceLights = new List<Light>();

		private static readonly List<(Light, float)> s_ranked = new List<(Light, float)>();

		/// <summary>
		/// Per-light screen-contribution scores, refilled on each rank and read by s_byScore.
		/// </summary>
		private static readonly Dictionary<Light, float> s_score = new Dictionary<Light, float>();

		private static readonly Plane[] s_planes = new Plane[6];

		/// <summary>
		/// Ascending squared distance, so the nearest light comes first.
		/// </summary>
		private static readonly Comparison<(Light, float)> s_byDistance = delegate ((Light L, float s) a, (Light L, float s) b)
		{
			return a.s.CompareTo(b.s);
		};

		/// <summary>
		/// Highest score first; equal scores, including two missing entries read as 0, fall back to
		/// nearest first.
		/// </summary>
		private static readonly Comparison<(Light, float)> s_byScore = delegate ((Light L, float s) a, (Light L, float s) b)
		{
			s_score.TryGetValue(a.L, out var value);
			s_score.TryGetValue(b.L, out var value2);
			int num = value2.CompareTo(value);
			return (num == 0) ? a.s.CompareTo(b.s) : num;
		};

		/// <summary>
		/// Piece count at the last relist; -1 before any relist or when the count is unknown.
		/// </summary>
		private static int s_listPieces = -1;

		private static System.Collections.IList s_allPieces;

		private static bool s_allPiecesLooked;

		/// <summary>
		/// Bit mask of which of up to three objects are active, e.g. only b active gives 2. Returns
		/// 0 whenever event-driven mode is off, so Compare never sees a change then.
		/// </summary>
		private static int LitMask(GameObject a, GameObject b = null, GameObject c = null)
		{
			if (!EbmSelfCost.EventDriven)
			{
				return 0;
			}
			return ((((a != null && a.activeSelf) ? 1 : 0) | ((b != null && b.activeSelf) ? 2 : 0)) | ((c != null && c.activeSelf) ? 4 : 0));
		}

		private static void Compare(int before, int after)
		{
			if (before != after)
			{
				s_lightsChanged = true;
				s_fireEvents++;
			}
		}

		/// <summary>
		/// The prefix stores the mask in __state and Harmony hands it to the matching postfix of
		/// the same call, which compares it with the mask after the update.
		/// </summary>
		[HarmonyLib.HarmonyPatch(typeof(Fireplace), "UpdateState"), HarmonyLib.HarmonyPrefix]
		private static void FireBefore(Fireplace __instance, out int __state)
		{
			__state = LitMask(__instance.m_enabledObject, __instance.m_enabledObjectHigh, __instance.m_enabledObjectLow);
		}

		[HarmonyLib.HarmonyPatch(typeof(Fireplace), "UpdateState"), HarmonyLib.HarmonyPostfix]
		private static void FireAfter(Fireplace __instance, int __state)
		{
			Compare(__state, LitMask(__instance.m_enabledObject, __instance.m_enabledObjectHigh, __instance.m_enabledObjectLow));
		}

		[HarmonyLib.HarmonyPatch(typeof(Smelter), "UpdateState"), HarmonyLib.HarmonyPrefix]
		private static void SmelterBefore(Smelter __instance, out int __state)
		{
			__state = LitMask(__instance.m_enabledObject);
		}

		[HarmonyLib.HarmonyPatch(typeof(Smelter), "UpdateState"), HarmonyLib.HarmonyPostfix]
		private static void SmelterAfter(Smelter __instance, int __state)
		{
			Compare(__state, LitMask(__instance.m_enabledObject));
		}

		[HarmonyLib.HarmonyPatch(typeof(CookingStation), "UpdateVisual"), HarmonyLib.HarmonyPrefix]
		private static void StationBefore(CookingStation __instance, out int __state)
		{
			__state = LitMask(__instance.m_haveFireObject);
		}

		[HarmonyLib.HarmonyPatch(typeof(CookingStation), "UpdateVisual"), HarmonyLib.HarmonyPostfix]
		private static void StationAfter(CookingStation __instance, int __state)
		{
			Compare(__state, LitMask(__instance.m_haveFireObject));
		}

		/// <summary>
		/// Returns 8 before the config entry exists and clamps the configured value to 1..16.
		/// </summary>
		private static int MaxPixel
		{
			get
			{
				if (BelriNiaPlugin.LightBudgetPixelLights == null)
				{
					return 8;
				}
				return Mathf.Clamp(BelriNiaPlugin.LightBudgetPixelLights.Value, 1, 16);
			}
		}

		/// <summary>
		/// Reads Piece.s_allPieces by reflection once; when it is absent this returns -1, which
		/// makes every due list check relist.
		/// </summary>
		private static int PieceCount()
		{
			if (!s_allPiecesLooked)
			{
				s_allPiecesLooked = true;
				System.Reflection.FieldInfo field = HarmonyLib.AccessTools.Field(typeof(Piece), "s_allPieces");
				s_allPieces = field?.GetValue(null) as System.Collections.IList;
				if (s_allPieces == null)
				{
					EasyBakeLog.Debug("[EBM] light budget: Piece.s_allPieces not found; the scene search stays on its timer");
				}
			}
			if (s_allPieces == null)
			{
				return -1;
			}
			return s_allPieces.Count;
		}

		/// <summary>
		/// Collects active-scene lights that are not directional and have a Piece above them, then
		/// drops state entries whose Light was destroyed; removal happens after the loop because
		/// the dictionary cannot change while enumerated.
		/// </summary>
		private static void Relist()
		{
			s_pieceLights.Clear();
			Light[] array = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
			foreach (Light val in array)
			{
				if (!(val == null) && val.type != LightType.Directional && !(val.GetComponentInParent<Piece>() == null))
				{
					s_pieceLights.Add(val);
				}
			}
			List<Light> list = new List<Light>();
			foreach (Light key in s_states.Keys)
			{
				if (key == null)
				{
					list.Add(key);
				}
			}
			foreach (Light item in list)
			{
				s_states.Remove(item);
			}
		}

		internal static void Tick()
		{
			// While disabled this runs every tick, but RestoreAll returns at once once nothing is
			// stored.
			if (BelriNiaPlugin.LightBudgetEnabled == null || !BelriNiaPlugin.LightBudgetEnabled.Value)
			{
				RestoreAll();
				return;
			}
			float time = Time.time;
			if (time < s_nextRank)
			{
				return;
			}
			s_nextRank = time + 0.5f;
			Camera main = Camera.main;
			if (main == null)
			{
				return;
			}
			if (!s_ran)
			{
				s_ran = true;
				EasyBakeLog.Debug($"[EBM] light budget executing (first tick): nearest {MaxPixel} piece lights (enter {18f:0} m, leave {22f:0} m, hold {3f:0} s) keep pixel, the rest vertex-lit; LightLod lights keep their own shadows");
			}
			bool eventDriven = EbmSelfCost.EventDriven;
			bool flag = false;
			// An event-triggered relist is allowed at most once per second.
			bool relistDue = eventDriven && s_lightsChanged && time - s_lastRelist >= 1f;
			if (time >= s_nextList || relistDue)
			{
				int num = (eventDriven ? PieceCount() : (-1));
				// In event-driven mode a timed list check only rescans the scene when the piece
				// count changed or is unknown, or the 10 s fallback passed; otherwise the step is
				// reported to EbmSelfCost as skipped.
				if (!eventDriven || relistDue || num < 0 || num != s_listPieces || time >= s_listFallback)
				{
					s_nextList = time + 2f;
					Relist();
					flag = true;
					s_lightsChanged = false;
					s_lastRelist = time;
					s_listPieces = num;
					s_listFallback = time + 10f;
					if (eventDriven)
					{
						EbmSelfCost.Sub(5, ran: true);
					}
				}
				else
				{
					EbmSelfCost.Sub(5, ran: false);
				}
			}
			Vector3 position = main.transform.position;
			if (eventDriven)
			{
				// Skips ranking when nothing was relisted, no flip is waiting, the camera moved
				// under 1 m and the 2 s fallback has not passed.
				if (!flag && !s_flipWaiting && (position - s_rankEye).sqrMagnitude < 1f && !(time >= s_rankFallback))
				{
					EbmSelfCost.Sub(4, ran: false);
					return;
				}
				s_rankEye = position;
				s_rankFallback = time + 2f;
				EbmSelfCost.Sub(4, ran: true);
			}
			bool flipWaiting = false;
			s_ranked.Clear();
			bool screenRank = BelriNiaPlugin.LightBudgetScreenRank != null && BelriNiaPlugin.LightBudgetScreenRank.Value;
			if (screenRank)
			{
				GeometryUtility.CalculateFrustumPlanes(main, s_planes);
			}
			s_score.Clear();
			foreach (Light pieceLight in s_pieceLights)
			{
				if (!(pieceLight == null) && pieceLight.isActiveAndEnabled)
				{
					float sqrMagnitude = (pieceLight.transform.position - position).sqrMagnitude;
					s_ranked.Add((pieceLight, sqrMagnitude));
					if (screenRank)
					{
						// test the light's own range box: in view while the camera sits inside the range or the box clears the planes
						float range = pieceLight.range;
						bool inView = sqrMagnitude <= range * range || GeometryUtility.TestPlanesAABB(s_planes, new Bounds(pieceLight.transform.position, Vector3.one * (2f * range)));
						// Range squared times intensity over squared distance, e.g. range 10,
						// intensity 2 at 25 m² gives 100 × 2 / 25 = 8; the floors keep zero
						// intensity and very close lights finite. Out-of-view lights are scaled by
						// 1e-6 so they sort after in-view ones unless far stronger.
						float score = range * range * Mathf.Max(0.01f, pieceLight.intensity) / Mathf.Max(1f, sqrMagnitude);
						s_score[pieceLight] = inView ? score : score * 1E-06f;
					}
				}
			}
			if (screenRank)
			{
				s_ranked.Sort(s_byScore);
			}
			else
			{
				s_ranked.Sort(s_byDistance);
			}
			int pixelCount = 0;
			int vertexCount = 0;
			int shadowedCount = 0;
			float enterSqr = 18f * 18f;
			float leaveSqr = 22f * 22f;
			for (int i = 0; i < s_ranked.Count; i++)
			{
				(Light, float) tuple = s_ranked[i];
				Light light = tuple.Item1;
				float distanceSqr = tuple.Item2;
				if (!s_states.TryGetValue(light, out var state))
				{
					// First sight of this light: capture its own settings before anything here
					// changes them.
					LightLod lightLod = light.GetComponentInParent<LightLod>();
					state = new State
					{
						Mode = light.renderMode,
						Shadows = light.shadows,
						LodOwnsShadows = (lightLod != null)
					};
					if (state.Mode == LightRenderMode.ForceVertex)
					{
						state.Mode = LightRenderMode.Auto;
					}
					s_states[light] = state;
				}
				// Lights past the budget become vertex at any distance; within it a pixel light
				// stays until beyond 22 m while a vertex light needs to come within 18 m, so a
				// light at 20 m keeps whichever mode it has.
				bool pixel = pixelCount < MaxPixel && ((state.Pixel ? (distanceSqr <= leaveSqr) : (distanceSqr <= enterSqr)));
				// A flip is applied only if the last one was at least 3 s ago; a held flip leaves
				// the light in its current mode.
				if (pixel != state.Pixel && time - state.Since >= 3f)
				{
					EasyBakeLog.Debug($"[EBM] light budget flip: '{light.name}' on '{PieceName(light)}' {(state.Pixel ? "pixel" : "vertex")} -> {(pixel ? "pixel" : "vertex")} at {Mathf.Sqrt(distanceSqr):0.0} m, rank {i + 1}/{s_ranked.Count}, shadows {(state.LodOwnsShadows ? "left to LightLod" : pixel ? state.Shadows.ToString() : "None")}");
					state.Pixel = pixel;
					state.Since = time;
					w_flips++;
				}
				else if (pixel != state.Pixel)
				{
					flipWaiting = true;
				}
				// Settings are reapplied each rank, so changes made elsewhere to these lights are
				// overwritten.
				if (state.Pixel)
				{
					if (light.renderMode != state.Mode)
					{
						light.renderMode = state.Mode;
					}
					if (!state.LodOwnsShadows && light.shadows != state.Shadows)
					{
						light.shadows = state.Shadows;
					}
					pixelCount++;
					// Counted after applying; a LightLod-owned light counts by whatever shadows it
					// currently has.
					if (light.shadows != LightShadows.None)
					{
						shadowedCount++;
					}
				}
				else
				{
					if (light.renderMode != LightRenderMode.ForceVertex)
					{
						light.renderMode = LightRenderMode.ForceVertex;
					}
					if (!state.LodOwnsShadows && light.shadows != LightShadows.None)
					{
						light.shadows = LightShadows.None;
					}
					vertexCount++;
				}
			}
			// Stored for the next event-driven rank check.
			s_flipWaiting = flipWaiting;
			if (time >= s_nextLog)
			{
				s_nextLog = time + 10f;
				string text = $"[EBM] light budget: {pixelCount} pixel ({shadowedCount} shadowed) / {vertexCount} vertex-lit of {s_ranked.Count} piece light(s); {w_flips} flip(s) in the last {10f:0} s; budget {MaxPixel}, enter {18f:0} m / leave {22f:0} m, ranked by {(screenRank ? "screen contribution (LightBudgetScreenRank)" : "distance")}; fire state events {s_fireEvents}";
				// Identical summaries are not logged again, though the flip counter still resets.
				if (text != s_lastLine)
				{
					s_lastLine = text;
					EasyBakeLog.Debug(text);
				}
				w_flips = 0;
			}
		}

		private static string PieceName(Light light)
		{
			Piece piece = light.GetComponentInParent<Piece>();
			if (piece == null)
			{
				return "?";
			}
			return Utils.GetPrefabName(piece.gameObject);
		}

		/// <summary>
		/// Writes each live light's captured mode and shadows back, then clears s_states so a later
		/// enabled tick captures them afresh.
		/// </summary>
		internal static void RestoreAll()
		{
			if (s_states.Count == 0)
			{
				return;
			}
			foreach (KeyValuePair<Light, State> s_state in s_states)
			{
				if (!(s_state.Key == null))
				{
					s_state.Key.renderMode = s_state.Value.Mode;
					if (!s_state.Value.LodOwnsShadows)
					{
						s_state.Key.shadows = s_state.Value.Shadows;
					}
				}
			}
			s_states.Clear();
			EasyBakeLog.Debug("[EBM] light budget off: every piece light back to its own mode + shadows");
		}
	}
}
