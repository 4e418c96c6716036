/*
 * Loads a bundle of EBM shaders and compute shaders once, on first request, and turns game
 * materials into clones that use the bundle's GPU-path variants. Every accessor calls Load lazily.
 * Load fills the terrain, water and mist shaders first, then the cull compute shader and its
 * kernel indices, the usable variant shaders, and the optional receiver and min-alpha compute
 * shaders, leaving a reason string wherever a step stops it. VariantFor maps a source shader name
 * to a variant, applies per-shader refusal rules, and builds and caches one clone per source
 * material; for piece materials it may start a GPU min-alpha measurement whose readback later
 * switches clones to opaque. ResyncClones, hooked to season changes, re-copies shared properties,
 * and ReleaseClones undoes Vedr registrations and destroys every clone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

#nullable enable
namespace BelriNia.EasyBake.Indirect;

internal static class EbmIndirectAssets
{
	// The Windows player loads "ebm_indirect"; a native Linux player loads "ebm_indirect_linux" and falls
	// back to the Windows bundle when the Linux one is missing.
	internal const string BundleFile = "ebm_indirect";
	internal const string BundleFileLinux = "ebm_indirect_linux";

	// Set when the bundle loaded.
	internal static ComputeShader? Cull { get; private set; }

	// EbmCullGrouped while [Optimize] IndirectCullGrouped is on and the bundle has that kernel, otherwise EbmCull.
	internal static int CullKernel => KernelCullGrouped >= 0 && BelriNiaPlugin.IndirectCullGrouped != null
		&& BelriNiaPlugin.IndirectCullGrouped.Value
		? KernelCullGrouped
		: KernelCull;

	// EbmShadowReceivers and its kernels; null when the bundle has none or they did not load.
	internal static ComputeShader? Receivers { get; private set; }

	/// <summary>
	/// Valid only while Receivers is non-null.
	/// </summary>
	internal static int KernelRxClear;
	internal static int KernelRxTiles;
	internal static int KernelRxScatter;
	internal static int KernelRxMips;

	/// <summary>
	/// EbmClear and EbmCull are the two kernels Load requires; the optional ones keep -1 when
	/// absent so callers can test with &gt;= 0, as CullKernel does for the grouped one.
	/// </summary>
	internal static int KernelClear;
	internal static int KernelCopyGrow = -1; // EbmCopyGrow; -1 when the bundle does not have it
	internal static int KernelCull;
	internal static int KernelCullGrouped = -1; // EbmCullGrouped; -1 when the bundle does not have it
	internal static int KernelCullCascades = -1; // EbmCullCascades; -1 when the bundle does not have it

	// ids of the globals the cull compute shader reads
	internal static readonly int IdInstances = Shader.PropertyToID("_EbmInstances");
	internal static readonly int IdInstBatch = Shader.PropertyToID("_EbmInstBatch");
	internal static readonly int IdInstLod = Shader.PropertyToID("_EbmInstLod");
	internal static readonly int IdDrawStart = Shader.PropertyToID("_EbmDrawStart");
	internal static readonly int IdViewMode = Shader.PropertyToID("_EbmViewMode");
	internal static readonly int IdCopySrcInst = Shader.PropertyToID("_EbmCopySrcInst");
	internal static readonly int IdCopyDstInst = Shader.PropertyToID("_EbmCopyDstInst");
	internal static readonly int IdCopySrcU = Shader.PropertyToID("_EbmCopySrcU");
	internal static readonly int IdCopyDstU = Shader.PropertyToID("_EbmCopyDstU");
	internal static readonly int IdCopySrcF = Shader.PropertyToID("_EbmCopySrcF");
	internal static readonly int IdCopyDstF = Shader.PropertyToID("_EbmCopyDstF");
	internal static readonly int IdCopyCount = Shader.PropertyToID("_EbmCopyCount");
	internal static readonly int IdCascadeSpheres = Shader.PropertyToID("_EbmCascadeSpheres");
	internal static readonly int IdCascadeCount = Shader.PropertyToID("_EbmCascadeCount");
	internal static readonly int IdLightDir = Shader.PropertyToID("_EbmLightDir");
	internal static readonly int IdBatches = Shader.PropertyToID("_EbmBatches");
	internal static readonly int IdVisible = Shader.PropertyToID("_EbmVisible");
	internal static readonly int IdVisibleBase = Shader.PropertyToID("_EbmVisibleBase");
	internal static readonly int IdArgs = Shader.PropertyToID("_EbmArgs");
	internal static readonly int IdCamPlanes = Shader.PropertyToID("_EbmCamPlanes");
	internal static readonly int IdShadowPlanes = Shader.PropertyToID("_EbmShadowPlanes");
	internal static readonly int IdShadowPlaneCount = Shader.PropertyToID("_EbmShadowPlaneCount");
	internal static readonly int IdCam = Shader.PropertyToID("_EbmCam");
	internal static readonly int IdSizeScale = Shader.PropertyToID("_EbmSizeScale");
	internal static readonly int IdMinScreen = Shader.PropertyToID("_EbmMinScreen");
	internal static readonly int IdInstanceCount = Shader.PropertyToID("_EbmInstanceCount");
	internal static readonly int IdBatchCount = Shader.PropertyToID("_EbmBatchCount");
	internal static readonly int IdVisibleStride = Shader.PropertyToID("_EbmVisibleStride");
	internal static readonly int IdDrawCount = Shader.PropertyToID("_EbmDrawCount");

	/// <summary>
	/// Name of the bundle file that actually loaded, or "none"; on Linux it shows whether the
	/// Windows fallback was used.
	/// </summary>
	internal static string LoadedFile = "none";

	/// <summary>
	/// Reason the cull path is unavailable, returned by Ready; it starts non-null, is overwritten
	/// by whichever step of Load stops, and becomes null only when Load completes.
	/// </summary>
	static string? s_why = "not loaded yet";
	/// <summary>
	/// Set at the very start of Load, so Load runs at most once even when it fails or throws.
	/// </summary>
	static bool s_tried;
	/// <summary>
	/// Kept for the process so BundleCompute can load further assets from it on demand.
	/// </summary>
	static AssetBundle? s_bundle;
	static bool s_seasonHooked;
	/// <summary>
	/// Usable variant shaders by shader name, filled by Load; FindVariant, BundleShader and
	/// OwnShaders read only from here.
	/// </summary>
	static readonly Dictionary<string, Shader> s_variants = new();
	/// <summary>
	/// Names of shaders Load dropped, quoted in s_why when none of the required variants survived.
	/// </summary>
	static readonly List<string> s_droppedVariants = new();
	/// <summary>
	/// One entry per source material seen by VariantFor; a null value records a refusal, so the
	/// checks and their log lines run once per material.
	/// </summary>
	static readonly Dictionary<Material, Material?> s_clones = new();
	static readonly HashSet<Material> s_vedrRegistered = new(); // clones handed to Vedr's vegetation list
	static readonly HashSet<string> s_creatureWhySaid = new();   // one refusal line per refusal reason
	internal static readonly Dictionary<string, int> CreatureRefusals = new(); // ... and the running counts

	internal const string TerrainShaderName = "EBM/Heightmap";
	internal const string WaterShaderName = "EBM/Water";
	internal const string MistShaderName = "EBM/MistLux";
	internal static Shader? TerrainShader { get; private set; }
	internal static string? TerrainWhy { get; private set; }    // why it is not there, if it is not
	internal static Shader? WaterShader { get; private set; }
	internal static string? WaterWhy { get; private set; }
	internal static Shader? MistShader { get; private set; }
	internal static string? MistWhy { get; private set; }

	internal static Shader? Terrain(out string? why)
	{
		// Terrain, Water and Mist share one rule: the shader's own reason wins, then the
		// bundle-wide reason, then a fixed fallback; why is null exactly when a shader is
		// returned.
		if (!s_tried) Load();
		why = TerrainShader != null ? null : TerrainWhy ?? s_why ?? "the indirect bundle did not load";
		return TerrainShader;
	}

	internal static Shader? Water(out string? why)
	{
		if (!s_tried) Load();
		why = WaterShader != null ? null : WaterWhy ?? s_why ?? "the indirect bundle did not load";
		return WaterShader;
	}

	internal static Shader? Mist(out string? why)
	{
		if (!s_tried) Load();
		why = MistShader != null ? null : MistWhy ?? s_why ?? "the indirect bundle did not load";
		return MistShader;
	}

	internal static bool Ready(out string? why)
	{
		// Unlike the three shader getters, readiness depends on Cull alone, which Load sets only
		// after every required step passed.
		if (!s_tried) Load();
		why = s_why;
		return Cull != null;
	}

	static void Load()
	{
		// Marked first so that an early return or an exception below still counts as the single
		// attempt.
		s_tried = true;
		try
		{
			// With no directory from the assembly location the empty string makes the bundle path
			// relative.
			string dllDir = Path.GetDirectoryName(typeof(EbmIndirectAssets).Assembly.Location) ?? "";
			string file = BundleFile; // the Windows bundle, next to the DLL

			// A native Linux player uses the Linux bundle when it ships next to the DLL, otherwise it tries
			// the Windows one.
			if (Application.platform == RuntimePlatform.LinuxPlayer
				&& File.Exists(Path.Combine(dllDir, BundleFileLinux)))
			{
				file = BundleFileLinux;
			}
			else if (Application.platform == RuntimePlatform.LinuxPlayer)
			{
				EasyBakeLog.Info($"[Indirect] native Linux player but no '{BundleFileLinux}' next to the DLL: trying '{BundleFile}' (its shaders are checked one by one)");
			}
			string path = Path.Combine(dllDir, file);
			if (!File.Exists(path))
			{
				s_why = $"the indirect bundle '{file}' is not next to the DLL ({dllDir})";
				return;
			}
			// A null result becomes the reason below; a loaded bundle stays referenced in s_bundle
			// for later asset loads.
			s_bundle = AssetBundle.LoadFromFile(path);
			if (s_bundle == null)
			{
				s_why = $"the indirect bundle '{file}' did not load";
				return;
			}
			LoadedFile = file;
			// The terrain, water and mist shaders are picked out before the cull shader is
			// checked, so they stay available even when the GPU path below fails; one that is
			// present but unsupported leaves its property null with a reason naming the card /
			// API.
			foreach (Shader shader in s_bundle.LoadAllAssets<Shader>())
			{
				if (shader == null) continue;
				if (shader.name == TerrainShaderName)
				{
					TerrainShader = shader.isSupported ? shader : null;
					TerrainWhy = shader.isSupported ? null : $"{TerrainShaderName} cannot run on this graphics card / API";
				}
				else if (shader.name == WaterShaderName)
				{
					WaterShader = shader.isSupported ? shader : null;
					WaterWhy = shader.isSupported ? null : $"{WaterShaderName} cannot run on this graphics card / API (it needs tessellation, shader model 4.6)";
				}
				else if (shader.name == MistShaderName)
				{
					MistShader = shader.isSupported ? shader : null;
					MistWhy = shader.isSupported ? null : $"{MistShaderName} cannot run on this graphics card / API";
				}
			}
			// A reason still null here means the shader was not in the bundle at all, as opposed
			// to present but unsupported.
			if (MistShader == null && MistWhy == null) MistWhy = $"this bundle has no {MistShaderName}";
			if (TerrainShader == null && TerrainWhy == null) TerrainWhy = $"this bundle has no {TerrainShaderName}";
			if (WaterShader == null && WaterWhy == null) WaterWhy = $"this bundle has no {WaterShaderName}";

			// Without this compute shader or either of its two base kernels Load returns with Cull
			// still null, so Ready stays false.
			ComputeShader? cull = s_bundle.LoadAsset<ComputeShader>("EbmIndirectCull");
			if (cull == null)
			{
				s_why = $"the indirect bundle has no EbmIndirectCull compute shader";
				return;
			}
			if (!cull.HasKernel("EbmClear") || !cull.HasKernel("EbmCull"))
			{
				s_why = "the cull compute shader lacks its EbmClear / EbmCull kernel on this GPU";
				return;
			}
			// Optional kernels are probed with HasKernel first and keep -1 when absent.
			KernelClear = cull.FindKernel("EbmClear");
			KernelCopyGrow = cull.HasKernel("EbmCopyGrow") ? cull.FindKernel("EbmCopyGrow") : -1;
			KernelCull = cull.FindKernel("EbmCull");
			KernelCullGrouped = cull.HasKernel("EbmCullGrouped") ? cull.FindKernel("EbmCullGrouped") : -1;
			EasyBakeLog.Debug($"[Indirect] cull kernel: {(KernelCullGrouped >= 0 ? "EbmCullGrouped available ([Optimize] IndirectCullGrouped picks it)" : "this bundle has no EbmCullGrouped: EbmCull only")}");
			KernelCullCascades = cull.HasKernel("EbmCullCascades") ? cull.FindKernel("EbmCullCascades") : -1;
			// Called once the kernel indices are assigned, since both calls receive them;
			// HookDepthCull runs here even when a later step returns before Cull is set.
			Indirect.EbmIndirect.DepthCullBindDummies(cull, KernelCull);
			Indirect.EbmIndirect.DepthCullBindDummies(cull, KernelCullGrouped);
			Indirect.EbmIndirect.HookDepthCull();

			// Second pass over the same shaders: everything except the three standalone ones is a
			// candidate variant.
			foreach (Shader shader in s_bundle.LoadAllAssets<Shader>())
			{
				if (shader == null || shader.name == TerrainShaderName || shader.name == WaterShaderName || shader.name == MistShaderName) continue;
				// Capture shaders are kept whatever they support.
				if (shader.name.IndexOf("Capture", StringComparison.OrdinalIgnoreCase) < 0)
				{
					// The GPU has to be able to run it, and it has to have the PROCEDURAL_INSTANCING_ON variant;
					// what drops here stays on the normal path, named.
					if (!shader.isSupported || !shader.keywordSpace.FindKeyword("PROCEDURAL_INSTANCING_ON").isValid)
					{
						s_droppedVariants.Add(shader.name);
						EasyBakeLog.Warn($"[Indirect] shader {shader.name} {(shader.isSupported ? "has no PROCEDURAL_INSTANCING_ON variant in the bundle" : "cannot run on this graphics card")}: what it would draw stays on the normal path");
						continue;
					}
				}
				// A later shader with the same name replaces the earlier entry.
				s_variants[shader.name] = shader;
			}
			// At least one of the piece, vegetation or static rock variants must survive;
			// otherwise the GPU path is abandoned and the dropped names are listed in the reason.
			if (!s_variants.ContainsKey("EBM/Piece") && !s_variants.ContainsKey("EBM/VegetationIndirect") && !s_variants.ContainsKey("EBM/StaticRockIndirect"))
			{
				s_why = $"none of EBM's GPU-path shaders can run here ({string.Join(", ", s_droppedVariants)})";
				return;
			}
			// EbmShadowReceivers is optional: without it casters are not receiver-tested.
			ComputeShader? receivers = s_bundle.LoadAsset<ComputeShader>("EbmShadowReceivers");
			if (receivers != null)
			{
				// Kernel indices are assigned before Receivers is published, so a lookup that
				// throws leaves Receivers null.
				try
				{
					KernelRxClear = receivers.FindKernel("EbmRxClear");
					KernelRxTiles = receivers.FindKernel("EbmRxTiles");
					KernelRxScatter = receivers.FindKernel("EbmRxScatter");
					KernelRxMips = receivers.FindKernel("EbmRxMips");
					Receivers = receivers;
				}
				catch (Exception ex)
				{
					Receivers = null;
					EasyBakeLog.Info($"[Indirect] the receiver kernels did not load ({ex.Message}): casters are not receiver-tested");
				}
			}
			// EbmAlphaMin: the GPU per-texture min alpha the pieces use to tell opaque from cutout
			// without a readable texture
			ComputeShader? alphaMin = s_bundle.LoadAsset<ComputeShader>("EbmAlphaMin");
			if (alphaMin != null)
			{
				// A failed lookup leaves s_alphaMin null, which PieceNeedsCutout reports as alpha
				// not readable and MeasureAlpha treats as nothing to do.
				try { s_alphaKernel = alphaMin.FindKernel("EbmAlphaMin"); s_alphaMin = alphaMin; }
				catch { s_alphaMin = null; }
			}
			// Publishing Cull last means Ready returns true only when every required step above
			// passed; optional parts that failed do not block it.
			Cull = cull;
			s_why = null;
			EasyBakeLog.Info($"[Indirect] bundle loaded: cull compute + {s_variants.Count} shader variant(s) ({string.Join(", ", s_variants.Keys)})");
		}
		catch (Exception ex)
		{
			// Any exception, including one after a partial load, leaves the cull path off with the
			// exception type and message as the reason.
			Cull = null;
			s_why = $"loading the indirect bundle threw {ex.GetType().Name}: {ex.Message}";
		}
	}

	// What gets drawn: a clone of the material with the GPU-path shader swapped in. Null when there is no variant.
	internal static Material? VariantFor(Material source)
	{
		// Unity-null sources and shaderless materials get null without a cache entry; everything
		// else is answered from s_clones after the first call.
		if (source == null || source.shader == null) return null;
		if (s_clones.TryGetValue(source, out Material? clone)) return clone;
		// Each check below may veto the variant in turn; a veto makes the source refused in the
		// cache until ReleaseClones clears it.
		Shader? variant = FindVariant(source.shader.name);
		// The rug and lava variants are opt-in: a missing config entry counts as off.
		if (variant != null && source.shader.name == "Custom/Rug")
		{
			if (BelriNiaPlugin.IndirectRugVariant == null || !BelriNiaPlugin.IndirectRugVariant.Value) variant = null;
		}
		if (variant != null && source.shader.name == "Custom/Creature" && CreatureRefused(source)) variant = null;
		if (variant != null && source.shader.name == "Custom/FlowOpaque")
		{
			if (BelriNiaPlugin.IndirectLavaVariant == null || !BelriNiaPlugin.IndirectLavaVariant.Value) variant = null;
		}
		// Vegetation with _USEMETALMAP_ON stays non-indirect.
		if (variant != null && source.shader.name == "Custom/Vegetation" && source.IsKeywordEnabled("_USEMETALMAP_ON"))
		{
			variant = null;
		}
		// StartsWith also catches "Standard (Specular setup)", which maps to its own variant.
		if (variant != null && source.shader.name.StartsWith("Standard") && StandardRefused(source)) variant = null;
		// Logged once per variant name through s_unsupportedSaid, however many materials reach it.
		if (variant != null && !variant.isSupported)
		{
			if (s_unsupportedSaid.Add(variant.name))
			{
				EasyBakeLog.Info($"[Indirect] '{variant.name}' is not supported on this GPU / graphics API ({SystemInfo.graphicsDeviceType}); materials on '{source.shader.name}' keep EBM's instanced path");
			}
			variant = null;
		}
		if (variant == null)
		{
			s_clones[source] = null;
			return null;
		}
		// new Material(source) copies the source's properties and keywords before the shader is
		// swapped, so values carry over to properties the variant shares.
		clone = new Material(source)
		{
			name = source.name + " (EBM indirect)",
			shader = variant,
			enableInstancing = true,
		};
		// The queue is copied again after the shader assignment so the clone keeps the source's
		// queue.
		clone.renderQueue = source.renderQueue;
		// Standard sources get their keywords mapped to EBM float flags; other sources that map to
		// EBM/Piece get the opaque-or-cutout decision; a Standard source never gets PieceFlags.
		if (source.shader.name.StartsWith("Standard")) StandardFlags(source, clone);
		else if (variant.name == "EBM/Piece") PieceFlags(source, clone);
		// The knob copy and keyword sync run for every clone; each skips properties either shader
		// lacks.
		CopyFiresKnobs(source, clone);
		SyncSnowKeyword(source, clone);
		s_clones[source] = clone;
		// The season hook is installed with the first clone, once.
		HookSeason();
		string vegShader = source.shader.name;
		// Only vegetation and static rock clones are offered to Vedr; those it accepts are
		// remembered so ReleaseClones can hand them back.
		if (vegShader is "Custom/Vegetation" or "Custom/StaticRock"
			&& VedrLink.RegisterVegetationClone(clone, source))
		{
			s_vedrRegistered.Add(clone);
		}
		return clone;
	}

	// Re-copies the source materials into their clones whenever Vedr's season visuals change.
	static void HookSeason()
	{
		// The flag makes repeated calls from VariantFor register a single callback; inside it a
		// missing IndirectClonesFollowSeason entry counts as on.
		if (s_seasonHooked) return;
		s_seasonHooked = true;
		VedrLink.OnVisualsChanged((season, stage) =>
		{
			if (BelriNiaPlugin.IndirectClonesFollowSeason == null || BelriNiaPlugin.IndirectClonesFollowSeason.Value)
			{
				ResyncClones($"season {season} stage {stage}");
			}
		});
	}

	// Copies every source material's current values across to its clone; returns how many clones were synced.
	internal static int ResyncClones(string why)
	{
		// n counts clones synced, props the properties copied across all of them.
		int n = 0, props = 0;
		foreach (KeyValuePair<Material, Material?> pair in s_clones)
		{
			Material source = pair.Key;
			Material? clone = pair.Value;
			// Refused sources with a null clone and sources destroyed since caching are skipped;
			// an exception on one clone is logged and the loop goes on.
			if (source == null || clone == null) continue;
			try
			{
				props += CopyShared(source, clone);
				n++;
			}
			catch (Exception ex)
			{
				EasyBakeLog.Debug($"[Indirect] clone re-sync of '{source.name}' threw: {ex.Message}");
			}
		}
		if (n > 0)
		{
			EasyBakeLog.Debug($"[Indirect] {n} clone(s) re-synced from their source materials ({props} propert(ies); {why})");
		}
		return n;
	}

	// Every property the two shaders have in common gets the source's current value; _Ebm* props are
	// ours and skipped.
	static int CopyShared(Material source, Material clone)
	{
		// Walks the source shader's property list, so properties only the variant has keep their
		// clone values. Example: a _Color on both shaders is copied and counts 1; a texture counts
		// 1 for texture, offset and scale together; a property the clone lacks counts 0.
		Shader src = source.shader;
		if (src == null) return 0;
		int count = src.GetPropertyCount();
		int n = 0;
		for (int i = 0; i < count; i++)
		{
			string prop = src.GetPropertyName(i);
			// Ordinal, case-sensitive prefix test: "_EbmX" is skipped, "_ebmX" is not.
			if (prop.StartsWith("_Ebm", StringComparison.Ordinal)) continue;
			if (!clone.HasProperty(prop)) continue;
			switch (src.GetPropertyType(i))
			{
				case ShaderPropertyType.Texture:
					clone.SetTexture(prop, source.GetTexture(prop));
					clone.SetTextureOffset(prop, source.GetTextureOffset(prop));
					clone.SetTextureScale(prop, source.GetTextureScale(prop));
					break;
				case ShaderPropertyType.Color:
					clone.SetColor(prop, source.GetColor(prop));
					break;
				case ShaderPropertyType.Vector:
					clone.SetVector(prop, source.GetVector(prop));
					break;
				case ShaderPropertyType.Float:
				case ShaderPropertyType.Range:
					clone.SetFloat(prop, source.GetFloat(prop));
					break;
				// Other property types are skipped without counting.
				default: continue;
			}
			n++;
		}
		// The snow / rain keyword pairs follow their props.
		if (SyncSnowKeyword(source, clone)) n++;
		return n;
	}

	// Whether the shader has this property as a float or range (cached).
	static bool ShaderHasFloat(Shader shader, string prop)
	{
		// The cache holds negative answers too, so a missing property is looked up once per shader
		// and name; has stays false when the index is -1.
		if (shader == null) return false;
		if (s_shaderHasFloat.TryGetValue((shader, prop), out bool has)) return has;
		int idx = shader.FindPropertyIndex(prop);
		if (idx >= 0)
		{
			var pt = shader.GetPropertyType(idx);
			has = pt == ShaderPropertyType.Float || pt == ShaderPropertyType.Range;
		}
		s_shaderHasFloat[(shader, prop)] = has;
		return has;
	}

	// One toggle pair: the clone's keyword and prop follow the source's prop value. True when it moved.
	static bool SyncToggleKeyword(Material source, Material clone, string prop, string keyword)
	{
		// Both shaders must expose the prop as a float or range. Example: source _AddSnow 0.8
		// gives want true; a clone with _ADDSNOW_ON off gets the keyword enabled, its _AddSnow set
		// to 1, and the call returns true; if the keyword was already on it returns false without
		// touching the clone's float.
		if (!ShaderHasFloat(source.shader, prop) || !ShaderHasFloat(clone.shader, prop)) return false;
		bool want = source.GetFloat(prop) > 0.5f;
		if (clone.IsKeywordEnabled(keyword) == want) return false;
		if (want) clone.EnableKeyword(keyword);
		else clone.DisableKeyword(keyword);
		clone.SetFloat(prop, want ? 1f : 0f);
		return true;
	}

	static bool SyncSnowKeyword(Material source, Material clone)
	{
		// Snow and rain are synced independently; the result is true when either changed, and
		// CopyShared counts that as one extra property.
		if (source == null || clone == null) return false;
		bool changed = SyncToggleKeyword(source, clone, "_AddSnow", "_ADDSNOW_ON");
		changed |= SyncToggleKeyword(source, clone, "_AddRain", "_ADDRAIN_ON");
		return changed;
	}

	static bool sourceShaderIsFiresPiece(Material m) => m.shader != null && m.shader.name == "Custom/FiresPiece";

	// Source float props copied onto the clone's EBM knobs.
	static readonly (string Source, string Target)[] Knobs =
	{
		("_FiresWetScale", "_EbmWetStrength"),
		("_FiresWetSmoothness", "_EbmWetSmoothness"),
		("_FiresSmoothnessScale", "_EbmReflectionScale"),
		("_FiresMetallicScale", "_EbmMetallicScale"),
		("_VedrWetSmoothness", "_EbmWetSmoothness"),
		("_VedrSmoothnessScale", "_EbmReflectionScale"),
		("_VedrMetallicScale", "_EbmMetallicScale"),
	};

	static void CopyFiresKnobs(Material source, Material clone)
	{
		// For each pair present on both sides the source float overwrites the clone's knob in
		// array order, so a source with both _FiresWetSmoothness and _VedrWetSmoothness ends with
		// the Vedr value on _EbmWetSmoothness.
		foreach ((string Source, string Target) knob in Knobs)
		{
			if (source.HasProperty(knob.Source) && clone.HasProperty(knob.Target))
			{
				clone.SetFloat(knob.Target, source.GetFloat(knob.Source));
			}
		}
	}

	/// <summary>
	/// A missing config entry counts as off.
	/// </summary>
	static bool MoreKeywordsOn => BelriNiaPlugin.IndirectStandardMoreKeywords != null
		&& BelriNiaPlugin.IndirectStandardMoreKeywords.Value;

	// A Custom/Creature material stays on Unity when the key is off, or when it uses the noise glow
	// or add rain, which the creature variant does not draw.
	static bool CreatureRefused(Material m)
	{
		// Reasons are tested in order and only the first applies; rain counts as used when its
		// keyword is on or the _AddRain float is above 0.5.
		string? refusal = null;
		if (BelriNiaPlugin.IndirectCreatureVariant == null || !BelriNiaPlugin.IndirectCreatureVariant.Value)
		{
			refusal = "key off";
		}
		else if (m.IsKeywordEnabled("NOISEGLOW"))
		{
			refusal = "noise glow";
		}
		else if (m.IsKeywordEnabled("_ADDRAIN_ON") || (m.HasProperty("_AddRain") && m.GetFloat("_AddRain") > 0.5f))
		{
			refusal = "add rain";
		}
		if (refusal == null) return false;
		// Counts every refusal; since VariantFor caches the null result, that is once per material
		// until clones are released.
		CreatureRefusals.TryGetValue(refusal, out int n);
		CreatureRefusals[refusal] = n + 1;
		// The key-off reason is counted but never logged; the others are logged once per reason.
		if (refusal != "key off" && s_creatureWhySaid.Add(refusal))
		{
			EasyBakeLog.Debug($"[Indirect] Custom/Creature material '{m.name}' stays on Unity ({refusal}); EBM/CreatureIndirect does not draw that");
		}
		return true;
	}

	// Standard materials carrying any of the refused keywords stay non-indirect; with
	// IndirectStandardMoreKeywords on, the specular-highlights-off and glossy-reflections-off ones are let in.
	static bool StandardRefused(Material m)
	{
		// Returns on the first refused keyword found enabled. Example: with MoreKeywordsOn, a
		// material whose only refused keyword is _GLOSSYREFLECTIONS_OFF is let in, while one with
		// _PARALLAXMAP is still refused.
		bool allowFresnel = MoreKeywordsOn;
		foreach (string kw in StandardRefusedKeywords)
		{
			if (allowFresnel && (kw == "_SPECULARHIGHLIGHTS_OFF" || kw == "_GLOSSYREFLECTIONS_OFF")) continue;
			if (m.IsKeywordEnabled(kw)) return true;
		}
		return false;
	}

	static void StandardFlags(Material src, Material clone)
	{
		// Source keywords become 0/1 floats on the clone; the gloss-map flag is 1 when either the
		// metallic or the specular gloss map keyword is on.
		clone.SetFloat("_EbmUseNormalMap", src.IsKeywordEnabled("_NORMALMAP") ? 1f : 0f);
		clone.SetFloat("_EbmUseGlossMap", src.IsKeywordEnabled("_METALLICGLOSSMAP") || src.IsKeywordEnabled("_SPECGLOSSMAP") ? 1f : 0f);
		clone.SetFloat("_EbmSmoothFromAlbedoA", src.IsKeywordEnabled("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A") ? 1f : 0f);
		clone.SetFloat("_EbmUseEmission", src.IsKeywordEnabled("_EMISSION") ? 1f : 0f);
		// Each keyword is both set and cleared, so the clone ends matching the source whatever
		// keywords it was created with.
		if (src.IsKeywordEnabled("_ALPHATEST_ON")) clone.EnableKeyword("EBM_ALPHATEST");
		else clone.DisableKeyword("EBM_ALPHATEST");
		if (src.IsKeywordEnabled("_SPECULARHIGHLIGHTS_OFF")) clone.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
		else clone.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
		if (src.IsKeywordEnabled("_GLOSSYREFLECTIONS_OFF")) clone.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
		else clone.DisableKeyword("_GLOSSYREFLECTIONS_OFF");
	}

	/// <summary>
	/// Per-texture minimum alpha in 0..1, or -1 while it is unknown; cleared once it passes 4096
	/// entries.
	/// </summary>
	static Dictionary<Texture, float> s_minAlpha = new();
	static readonly int IdAlphaTex = Shader.PropertyToID("_EbmAlphaTex");
	static readonly int IdAlphaOut = Shader.PropertyToID("_EbmAlphaOut");
	static readonly int IdAlphaSize = Shader.PropertyToID("_EbmAlphaSize");
	/// <summary>
	/// Textures with a GPU measurement in flight, each with every source/clone pair waiting on its
	/// answer.
	/// </summary>
	static Dictionary<Texture, List<(Material src, Material clone)>> s_alphaWait = new();
	static Dictionary<string, int> s_pieceWhy = new(); // why a piece went opaque or cutout
	/// <summary>
	/// Next unscaled time a summary line may be logged; starting at 0 lets the first piece log at
	/// once.
	/// </summary>
	static float s_pieceSayAt;
	/// <summary>
	/// Running totals of piece clone decisions; AlphaDone moves clones from the cutout count to the
	/// opaque count.
	/// </summary>
	static int s_pieceOpaque, s_pieceCutout;

	static void PieceFlags(Material src, Material clone)
	{
		bool cutout = PieceNeedsCutout(src, out string why);
		if (cutout)
		{
			clone.EnableKeyword("EBM_ALPHATEST");
			s_pieceCutout++;
		}
		else
		{
			clone.DisableKeyword("EBM_ALPHATEST");
			// Opaque clones also leave the alpha-test queue range.
			OpaqueQueue(src, clone);
			s_pieceOpaque++;
		}
		// The GPU min-alpha answer may still switch the cutout clone to opaque.
		if (cutout && why.StartsWith("albedo alpha being measured"))
		{
			// Only the "being measured" reason starts a measurement; PieceNeedsCutout gives it
			// only when the min-alpha compute shader loaded and the CPU could not read the
			// texture.
			MeasureAlpha(src.GetTexture("_MainTex"), src, clone);
		}
		s_pieceWhy.TryGetValue(why, out int n);
		s_pieceWhy[why] = n + 1;
		if (s_pieceWhy.Count > 64) s_pieceWhy.Clear(); // safety net
		// At most one summary every 30 seconds of unscaled time, listing how often each reason
		// occurred.
		if (Time.unscaledTime >= s_pieceSayAt)
		{
			s_pieceSayAt = Time.unscaledTime + 30f;
			var sb = new List<string>();
			foreach (var kvp in s_pieceWhy) sb.Add($"{kvp.Key} x{kvp.Value}");
			EasyBakeLog.Debug($"[Indirect] EBM/Piece clones so far: {s_pieceOpaque} opaque (early depth, no-texture shadow caster), {s_pieceCutout} cutout; why: {string.Join(", ", sb)}");
		}
	}

	// An alpha-test queue (2450..2499) clone drawn opaque moves to the geometry queue.
	static void OpaqueQueue(Material src, Material clone)
	{
		// Example: a source queue of 2450 gives a clone queue of 2000; below 2450, or 2500 and
		// above, the copied queue stays.
		if (src.renderQueue >= 2450 && src.renderQueue < 2500)
			clone.renderQueue = 2000;
	}

	// Whether the clone needs the alpha cut, and why.
	static bool PieceNeedsCutout(Material m, out string why)
	{
		// Tests run cheapest first and the first decisive one wins; a missing _Cutoff counts as 0,
		// which means no cut at all.
		float cutoff = m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0f;
		if (cutoff <= 0f) { why = "cutoff 0"; return false; }
		// material colour alpha under the cutoff: no albedo read needed at all
		float mat = m.HasProperty("_Color") ? m.GetColor("_Color").a : 1f;
		if (mat < cutoff) { why = "colour alpha under cutoff"; return true; }
		Texture? tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
		if (tex == null) { why = "no albedo texture"; return false; }
		// With no alpha channel in the albedo there is nothing in the texture to cut, and the
		// colour alpha was already tested.
		if (!GraphicsFormatUtility.HasAlphaChannel(tex.graphicsFormat)) { why = "albedo format has no alpha"; return false; }
		// The min alpha of a readable RGBA32 texture is read on the CPU; anything else is left to the GPU (-1).
		if (!s_minAlpha.TryGetValue(tex, out float min))
		{
			// Every texture gets one cache entry, -1 included, so a texture that is not readable
			// is not re-tested on the CPU.
			min = -1f;
			if (tex is Texture2D t2d && t2d.isReadable && t2d.format == TextureFormat.RGBA32)
			{
				try
				{
					var px = t2d.GetPixelData<Color32>(0);
					byte min8 = 255;
					// Scans mip 0 for the lowest byte alpha; example: a lowest alpha of 128 caches
					// 128/255, about 0.502.
					for (int i = 0; i < px.Length; i++) if (px[i].a < min8) min8 = px[i].a;
					min = min8 / 255f;
				}
				catch { min = -1f; }
			}
			if (s_minAlpha.Count > 4096) s_minAlpha.Clear(); // safety net
			s_minAlpha[tex] = min;
		}
		// -1 means unknown: the clone stays cutout, and the reason tells PieceFlags whether a GPU
		// measurement can follow.
		if (min < 0f)
		{
			why = s_alphaMin != null
				? "albedo alpha being measured on the GPU (cutout until the answer)"
				: "albedo alpha not readable";
			return true;
		}
		// Example: cutoff 0.5, colour alpha 1 and min 0.6 give 0.6 >= 0.5, so no texel falls under
		// the cutoff and the clone is opaque; with min 0.3 it is cut.
		if (min * mat >= cutoff) { why = "albedo alpha never under cutoff"; return false; }
		why = "albedo alpha cuts";
		return true;
	}
	/// <summary>
	/// Set by Load only when the EbmAlphaMin kernel was found.
	/// </summary>
	static ComputeShader? s_alphaMin;
	static int s_alphaKernel;
	static int s_alphaMeasured, s_alphaOpaqued;

	static void MeasureAlpha(Texture? tex, Material src, Material clone)
	{
		// One measurement per texture at a time: a texture already in flight only gains another
		// waiting pair.
		if (s_alphaMin == null || tex == null) return;
		if (s_alphaWait.TryGetValue(tex, out var list)) { list.Add((src, clone)); return; } // in flight
		GraphicsBuffer? buf = null;
		try
		{
			// A single 4-byte structured element seeded with 255, the highest 8-bit alpha;
			// AlphaDone divides the value read back by 255.
			buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 4);
			buf.SetData(new uint[] { 255 });
			s_alphaMin.SetTexture(s_alphaKernel, IdAlphaTex, tex);
			s_alphaMin.SetBuffer(s_alphaKernel, IdAlphaOut, buf);
			s_alphaMin.SetInts(IdAlphaSize, tex.width, tex.height);
			// Each thread group covers 32x32 texels, at least one per axis; example: a 1000x500
			// texture dispatches 32x16 groups.
			s_alphaMin.Dispatch(s_alphaKernel, Mathf.Max(1, Mathf.CeilToInt(tex.width / 32f)), Mathf.Max(1, Mathf.CeilToInt(tex.height / 32f)), 1);
			// The wait entry is created only after the dispatch succeeded; the buffer goes through
			// a local so the callback releases exactly this one.
			s_alphaWait[tex] = new List<(Material, Material)> { (src, clone) };
			var local = buf;
			AsyncGPUReadback.Request(local, req => AlphaDone(tex, local, req));
		}
		catch (Exception ex)
		{
			// On failure the buffer is released here and the texture is not left marked in flight;
			// the waiting clone keeps its cutout state.
			buf?.Release();
			s_alphaWait.Remove(tex);
			EasyBakeLog.Debug($"[Indirect] GPU min-alpha of '{tex.name}' not measured ({ex.Message}); its pieces stay cutout");
		}
	}

	static void AlphaDone(Texture tex, GraphicsBuffer buf, AsyncGPUReadbackRequest req)
	{
		try
		{
			// A texture no longer in the wait map has nothing to update; removing the entry first
			// lets a later clone start a fresh measurement.
			if (!s_alphaWait.TryGetValue(tex, out var list)) return;
			s_alphaWait.Remove(tex);
			// On a readback error the cached -1 stays, so the waiting clones stay cutout and a
			// later clone of the same texture starts a new measurement.
			if (req.hasError || tex == null) return;
			float min = req.GetData<uint>(0)[0] / 255f;
			if (s_minAlpha.Count > 4096) s_minAlpha.Clear();
			// Storing the answer before the loop lets PieceNeedsCutout below decide on the
			// measured value instead of -1.
			s_minAlpha[tex] = min;
			s_alphaMeasured++;
			foreach (var (src, clone) in list)
			{
				// Clones destroyed by ReleaseClones in the meantime compare equal to null and are
				// skipped.
				if (src == null || clone == null) continue;
				// Re-running the full test also respects _Cutoff or _Color changes made since the
				// clone was built.
				if (PieceNeedsCutout(src, out _)) continue; // still cut, whatever the atlas held
				clone.DisableKeyword("EBM_ALPHATEST");
				OpaqueQueue(src, clone);
				s_alphaOpaqued++;
				s_pieceOpaque++;
				s_pieceCutout--;
			}
			EasyBakeLog.Debug($"[Indirect] GPU min-alpha: '{tex.name}' lowest alpha {min:0.000}; {s_alphaMeasured} texture(s) measured, {s_alphaOpaqued} EBM/Piece clone(s) switched to opaque so far");
		}
		catch (Exception ex)
		{
			EasyBakeLog.Debug($"[Indirect] GPU min-alpha callback failed: {ex.Message}");
		}
		finally
		{
			// Released on every path through the callback, the early returns included.
			buf.Release();
		}
	}

	// Any other compute shader the bundle ships, by name (cached, null when missing).
	static readonly Dictionary<string, ComputeShader?> s_computes = new();

	internal static ComputeShader? BundleCompute(string? name)
	{
		// A null name or a bundle that never loaded gives null without caching; otherwise the
		// result, null included, is cached by name, and a LoadAsset that throws counts as missing.
		if (!s_tried) Load();
		if (name == null || s_bundle == null) return null;
		if (s_computes.TryGetValue(name, out ComputeShader? c)) return c;
		try { c = s_bundle.LoadAsset<ComputeShader>(name); }
		catch { c = null; }
		s_computes[name] = c;
		return c;
	}

	// The bundle's usable variant shaders, all of them and one by name.
	internal static System.Collections.Generic.IEnumerable<Shader> OwnShaders
	{
		get
		{
			// Returns the live values of s_variants, which only Load fills.
			if (!s_tried) Load();
			return s_variants.Values;
		}
	}

	internal static Shader? BundleShader(string? name)
	{
		if (!s_tried) Load();
		// Only variants that passed Load's checks are found here; the terrain, water and mist
		// shaders are never in s_variants.
		return name != null && s_variants.TryGetValue(name, out Shader s) ? s : null;
	}

	// Source shader name -> the bundle's GPU-path variant.
	static readonly (string Source, string Variant)[] VariantNames =
	{
		("Custom/Vegetation", "EBM/VegetationIndirect"),
		("Custom/Creature", "EBM/CreatureIndirect"),
		("Custom/StaticRock", "EBM/StaticRockIndirect"),
		("Custom/FiresPiece", "EBM/Piece"),
		("Custom/Piece", "EBM/Piece"),
		("Vedr/Piece", "EBM/Piece"),
		("Standard", "EBM/StandardIndirect"),
		("Custom/Rug", "EBM/RugIndirect"),
		("Standard (Specular setup)", "EBM/StandardSpecularIndirect"),
		("Custom/FlowOpaque", "EBM/FlowOpaqueIndirect"),
	};

	static Shader? FindVariant(string sourceName)
	{
		// Exact, case-sensitive match on the source name; the first listed pair wins, and a source
		// whose variant was dropped or never shipped gets null.
		foreach ((string Source, string Variant) pair in VariantNames)
		{
			if (pair.Source != sourceName) continue;
			return s_variants.TryGetValue(pair.Variant, out Shader variant) ? variant : null;
		}
		return null;
	}

	// Hands the vegetation clones back to Vedr and destroys every clone.
	internal static void ReleaseClones()
	{
		// Vedr registrations are undone before the clones are destroyed, and both collections are
		// emptied so the next VariantFor builds fresh clones and re-runs every refusal check.
		foreach (Material clone in s_vedrRegistered)
		{
			VedrLink.UnregisterVegetationClone(clone);
		}
		s_vedrRegistered.Clear();
		foreach (KeyValuePair<Material, Material?> pair in s_clones)
		{
			if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
		}
		s_clones.Clear();
	}

	/// <summary>
	/// Tested in order by StandardRefused; the last two are let through when
	/// IndirectStandardMoreKeywords is on.
	/// </summary>
	static readonly string[] StandardRefusedKeywords =
	{
		"_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_PARALLAXMAP", "_DETAIL_MULX2",
		"_SPECULARHIGHLIGHTS_OFF", "_GLOSSYREFLECTIONS_OFF",
	};

	/// <summary>
	/// Cache for ShaderHasFloat, keyed by shader and property name.
	/// </summary>
	static readonly Dictionary<(Shader, string), bool> s_shaderHasFloat = new();

	// One log line per variant that this GPU / graphics API cannot run.
	static readonly HashSet<string> s_unsupportedSaid = new();
}
