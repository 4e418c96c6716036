using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake
{
	/// <summary>
	/// Caps how many piece lights render per-pixel. It only touches lights whose original mode and
	/// shadows are kept in s_states, so RestoreAll can put them back.
	/// </summary>
	[HarmonyLib.HarmonyPatch]
	internal static class LightBudget
	{
		private class State
		{
			public LightRenderMode Mode;

			public LightShadows Shadows;

			public bool LodOwnsShadows;

			public bool Pixel = true;

			/// <summary>
			/// Starts far in the past so a light's first flip is never held back by the hold time.
			/// </summary>
			public float Since = -999f;
		}

		private const float EventRelistMinSeconds = 1f;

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

		private static int w_flips;

		private static float s_lastRelist = -999f;

		private static bool s_ran;

		private static string s_lastLine;

		private const float ListFallback = 10f;

		private const float RankFallback = 2f;

		private static float s_listFallback;

		private static float s_rankFallback;

		private static bool s_flipWaiting;

		private static Vector3 s_rankEye;

		private static readonly Dictionary<Light, State> s_states = new Dictionary<Light, State>();

		private static readonly List<Light> s_pieceLights = new List<Light>();

		private static readonly List<(Light, float)> s_ranked = new List<(Light, float)>();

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
		/// Highest score first. Equal scores fall back to the nearer light.
		/// </summary>
		private static readonly Comparison<(Light, float)> s_byScore = delegate ((Light L, float s) a, (Light L, float s) b)
		{
			s_score.TryGetValue(a.L, out var value);
			s_score.TryGetValue(b.L, out var value2);
			int num = value2.CompareTo(value);
			return (num == 0) ? a.s.CompareTo(b.s) : num;
		};

		private static int s_listPieces = -1;

		private static System.Collections.IList s_allPieces;

		private static bool s_allPiecesLooked;

		/// <summary>
		/// One bit per fire object: 1, 2, 4. Returns 0 when not event driven, so Compare never
		/// raises a change.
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
		/// Falls back to 8 before the config entry is bound. Any configured value is clamped to
		/// 1..16.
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
		/// The reflection lookup runs once. -1 means the count is unknown, and Tick then treats
		/// every list timer as due.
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
			// Destroyed lights compare equal to null in Unity. They are collected first because a
			// dictionary cannot be changed while it is being enumerated.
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
			if (BelriNiaPlugin.LightBudgetEnabled == null || !BelriNiaPlugin.LightBudgetEnabled.Value)
			{
				// Runs on every tick while disabled. This is cheap because RestoreAll returns at
				// once when nothing is tracked.
				RestoreAll();
				return;
			}
			float time = Time.time;
			if (time < s_nextRank)
			{
				return;
			}
			// Set before the camera check, so a missing camera is retried after 0.5 s and not
			// every frame.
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
			// Fire state events trigger a relist at most once per second.
			bool relistDue = eventDriven && s_lightsChanged && time - s_lastRelist >= 1f;
			if (time >= s_nextList || relistDue)
			{
				int num = (eventDriven ? PieceCount() : (-1));
				// In event mode, a due list timer only relists if the piece count changed, the
				// count is unknown, or the 10 s fallback has passed.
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
				// under 1 m, and the 2 s fallback has not passed.
				if (!flag && !s_flipWaiting && (position - s_rankEye).sqrMagnitude < 1f && !(time >= s_rankFallback))
				{
					EbmSelfCost.Sub(4, ran: false);
					return;
				}
				s_rankEye = position;
				s_rankFallback = time + 2f;
				EbmSelfCost.Sub(4, ran: true);
			}
			bool flag2 = false;
			s_ranked.Clear();
			bool flag3 = BelriNiaPlugin.LightBudgetScreenRank != null && BelriNiaPlugin.LightBudgetScreenRank.Value;
			if (flag3)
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
					if (flag3)
					{
						// test the light's own range box: in view while the camera sits inside the range or the box clears the planes
						float num2 = pieceLight.range;
						// The box is centred on the light with side 2 × range.
						bool num3 = sqrMagnitude <= num2 * num2 || GeometryUtility.TestPlanesAABB(s_planes, new Bounds(pieceLight.transform.position, Vector3.one * (2f * num2)));
						// Score is range² × intensity / distance². Floors keep it finite when
						// intensity is 0 or the light is within 1 m. For example, range 10,
						// intensity 2 at 5 m gives 100 × 2 / 25 = 8.
						float num4 = num2 * num2 * Mathf.Max(0.01f, pieceLight.intensity) / Mathf.Max(1f, sqrMagnitude);
						// Off-view lights keep their relative order but drop far below visible
						// ones.
						s_score[pieceLight] = num3 ? num4 : num4 * 1E-06f;
					}
				}
			}
			if (flag3)
			{
				s_ranked.Sort(s_byScore);
			}
			else
			{
				s_ranked.Sort(s_byDistance);
			}
			int num5 = 0;
			int num6 = 0;
			int num7 = 0;
			float num8 = 18f * 18f;
			float num9 = 22f * 22f;
			for (int i = 0; i < s_ranked.Count; i++)
			{
				(Light, float) tuple = s_ranked[i];
				Light item = tuple.Item1;
				float item2 = tuple.Item2;
				if (!s_states.TryGetValue(item, out var value))
				{
					LightLod componentInParent = item.GetComponentInParent<LightLod>();
					value = new State
					{
						Mode = item.renderMode,
						Shadows = item.shadows,
						LodOwnsShadows = (componentInParent != null)
					};
					// A light first seen as ForceVertex is stored as Auto, so neither pixel state
					// nor restore leaves it vertex-only.
					if (value.Mode == LightRenderMode.ForceVertex)
					{
						value.Mode = LightRenderMode.Auto;
					}
					s_states[item] = value;
				}
				// The budget fills in rank order. A pixel light stays until 22 m, while a vertex
				// light must come within 18 m, which keeps lights near the edge from flickering.
				bool flag4 = num5 < MaxPixel && ((value.Pixel ? (item2 <= num9) : (item2 <= num8)));
				// A light flips at most once per 3 s.
				if (flag4 != value.Pixel && time - value.Since >= 3f)
				{
					EasyBakeLog.Debug($"[EBM] light budget flip: '{item.name}' on '{PieceName(item)}' {(value.Pixel ? "pixel" : "vertex")} -> {(flag4 ? "pixel" : "vertex")} at {Mathf.Sqrt(item2):0.0} m, rank {i + 1}/{s_ranked.Count}, shadows {(value.LodOwnsShadows ? "left to LightLod" : flag4 ? value.Shadows.ToString() : "None")}");
					value.Pixel = flag4;
					value.Since = time;
					w_flips++;
				}
				else if (flag4 != value.Pixel)
				{
					// Remembered so the next tick ranks again even if the camera stays still.
					flag2 = true;
				}
				if (value.Pixel)
				{
					if (item.renderMode != value.Mode)
					{
						item.renderMode = value.Mode;
					}
					// Shadows under a LightLod are never written here.
					if (!value.LodOwnsShadows && item.shadows != value.Shadows)
					{
						item.shadows = value.Shadows;
					}
					num5++;
					if (item.shadows != LightShadows.None)
					{
						num7++;
					}
				}
				else
				{
					if (item.renderMode != LightRenderMode.ForceVertex)
					{
						item.renderMode = LightRenderMode.ForceVertex;
					}
					if (!value.LodOwnsShadows && item.shadows != LightShadows.None)
					{
						item.shadows = LightShadows.None;
					}
					num6++;
				}
			}
			s_flipWaiting = flag2;
			if (time >= s_nextLog)
			{
				s_nextLog = time + 10f;
				string text = $"[EBM] light budget: {num5} pixel ({num7} shadowed) / {num6} vertex-lit of {s_ranked.Count} piece light(s); {w_flips} flip(s) in the last {10f:0} s; budget {MaxPixel}, enter {18f:0} m / leave {22f:0} m, ranked by {(flag3 ? "screen contribution (LightBudgetScreenRank)" : "distance")}; fire state events {s_fireEvents}";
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
			// Clearing makes re-enabling capture the lights' current settings again.
			s_states.Clear();
			EasyBakeLog.Debug("[EBM] light budget off: every piece light back to its own mode + shadows");
		}
	}
}
