/*
 * Replaces the sun-flare sprites in materials found on components whose type name contains
 * "SunFlare" with two procedurally baked 512x512 textures, hides the scaled-space sun renderers
 * while that override is on, and takes over lights around launch sites so they glow by local
 * night. Initialize bakes the sun textures, then runs a full scan and apply. Update repeats the
 * scans every 2.5 s (every 0.25 s early in the tracking station), rebakes and pushes sun
 * overrides, gated by dirty flags and throttles; LateUpdate enforces sun suppression and
 * site-light overrides. Each hook stores original textures, colors, materials or enabled states in
 * dictionaries keyed by instance ID, so the restore paths and OnDestroy can put them back.
 * FillActiveSunDrawEntries hands active sun materials, meshes and the baked textures to an
 * external drawer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ProceduralLensFlares
{
    /// <summary>
    /// Does nothing until Initialize supplies a controller: Update and LateUpdate both return while
    /// _controller is null, and every setting is read from that controller.
    /// </summary>
    public class WorldLightingPolisher : MonoBehaviour
    {
        /// <summary>
        /// Source of every slider and toggle read here; assigned only by Initialize.
        /// </summary>
        private ProceduralLensFlareController _controller;
        /// <summary>
        /// Unscaled time of Initialize or the last flight-ready event; used only to limit the
        /// tracking-station fast scan to its first 6 seconds.
        /// </summary>
        private float _sceneStartTime;

        /// <summary>
        /// Keyed by the instance ID of the original runway sprite texture, so each source texture
        /// is captured once and shared by every hook that uses it; the OutputTex of each entry is
        /// destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<int, SharpenedAtlasEntry> _sharpenedAtlases = new Dictionary<int, SharpenedAtlasEntry>();
        /// <summary>
        /// Keyed by Material instance ID, so a material found by both scan passes ends up as a
        /// single hook; its Count also decides whether the scaled sun is suppressed.
        /// </summary>
        private readonly Dictionary<int, ScattererMatHook> _sunHooks = new Dictionary<int, ScattererMatHook>();
        /// <summary>
        /// Keyed by Renderer instance ID; entries whose renderer was destroyed are dropped at the
        /// start of each ScanScaledSpaceSun.
        /// </summary>
        private readonly Dictionary<int, ScaledSunRendererHook> _scaledSunHooks = new Dictionary<int, ScaledSunRendererHook>();
        /// <summary>
        /// Keyed by Renderer instance ID; each hook owns its cloned materials and bulb, which are
        /// destroyed when the renderer disappears or in OnDestroy.
        /// </summary>
        private readonly Dictionary<int, KSCLightHook> _kscHooks = new Dictionary<int, KSCLightHook>();

        public int HookedSunflareCount { get { return _sunHooks.Count; } }
        /// <summary>
        /// Written only by RecountHooks, so these counts reflect the last scan rather than the live
        /// dictionary.
        /// </summary>
        public int HookedRunwayCount { get; private set; }
        public int HookedBuildingCount { get; private set; }
        public int HookedBeaconCount { get; private set; }

        // Deferred-rebuild flags eliminate the per-frame use of every expensive operation:
        // - _sunDirty:        mats and all per-mat props must be re-pushed (throttled 0.06s)
        // - _sunTexDirty:     sun sprite textures must be re-rendered
        // - _kscDirty:        emitter overrides must be re-applied
        // - _kscTexDirty:     runway atlases must be rebuilt with new tightness
        private bool _sunDirty = true;
        private bool _sunTexDirty = true;
        private bool _kscDirty = true;
        private bool _kscTexDirty = true;

        /// <summary>
        /// All four timers start 10 s in the past so the first comparison against Time.unscaledTime
        /// passes at once; RescanScene overwrites the two scan timers.
        /// </summary>
        private float _lastScanTime = -10f;
        private float _lastTrackingSunScanTime = -10f;
        private float _lastSunApplyTime = -10f;
        private float _lastSunTexRebuildTime = -10f;

        /// <summary>
        /// Parameters of the last bake, compared in RebuildSunTextures to skip identical rebakes.
        /// The sentinels lie outside the clamped ranges (length at least 0.15, angle within
        /// -90..90), and the first bake happens anyway because both textures are still null.
        /// </summary>
        private int _lastBuiltSpikeCount = -1;
        private float _lastBuiltSpikeLen = -1f;
        private float _lastBuiltSpikeInt = -1f;
        private float _lastBuiltSpikeSharp = -1f;
        private float _lastBuiltSecSpikes = -1f;
        private float _lastBuiltSpikeAngle = -999f;
        private float _lastBuiltCoreGain = -1f;
        private float _lastBuiltDiscSize = -1f;
        private float _lastBuiltHaloInt = -1f;
        /// <summary>
        /// Compared with Vector4.Distance, so alpha differences count too.
        /// </summary>
        private Color _lastBuiltSunTint = Color.clear;

        /// <summary>
        /// Created lazily by RebuildSunTextures, then overwritten in place on every rebake so
        /// materials that already reference it see new pixels without reassignment; destroyed in
        /// OnDestroy.
        /// </summary>
        private Texture2D _sunCoreTex;
        private Texture2D _sunSpikesTex;
        /// <summary>
        /// Static and shared by every instance; OnDestroy does not destroy it.
        /// </summary>
        private static Texture2D _clearTex;

        /// <summary>
        /// Static quad used by FillActiveSunDrawEntries whenever no screen mesh can be found on a
        /// sun-flare component.
        /// </summary>
        private static Mesh _fallbackFullscreenQuad;

        // Scratch buffer reused for MaterialPropertyBlock syncs — never allocates after first call.
        private readonly MaterialPropertyBlock _sharedMPB = new MaterialPropertyBlock();

        /// <summary>
        /// Keeps a CPU copy of per-texel intensity so a tightness change can rewrite OutputTex
        /// without another GPU readback.
        /// </summary>
        private class SharpenedAtlasEntry
        {
            public Texture OrigTexture;
            public int Width;
            public int Height;
            public float[] NormalizedIntensity;   // [0..1], stored before the readback pixels are released
            public float MaxPeak;
            public Texture2D OutputTex;
            /// <summary>
            /// -1 lies below the lowest clamped tightness of 0.2, so the first
            /// UpdateSharpenedAtlasEntry call always writes pixels.
            /// </summary>
            public float BuiltTightness = -1f;
        }

        /// <summary>
        /// One per hooked material. The Prop strings are the property names actually present on the
        /// material, or null when absent; the Orig textures are resolved from the owner component
        /// and used when restoring.
        /// </summary>
        private class ScattererMatHook
        {
            public Material Mat;
            public MonoBehaviour OwnerComponent;
            public Mesh ScreenMesh;
            public int DetectedSyntaxVersion;
            public int LastDictCount;
            /// <summary>
            /// Normalized settingsV1 assetPath; narrows the keyword fallback to dictionary keys
            /// that contain it.
            /// </summary>
            public string AssetPathFilter;
            /// <summary>
            /// Set after an override push so that turning the override off restores the material
            /// once, not on every apply.
            /// </summary>
            public bool WasOverridden;
            public string SpikesProp;
            public string FlareProp;
            public string Ghost1Prop;
            public string Ghost2Prop;
            public string Ghost3Prop;
            public Texture OrigSpikes;
            public Texture OrigFlare;
            public Texture OrigGhost1;
            public Texture OrigGhost2;
            public Texture OrigGhost3;
            /// <summary>
            /// True only when a flareColor with squared magnitude above 0.0001 was found; it gates
            /// both writing and restoring flareColor.
            /// </summary>
            public bool HasFlareColor;
            public Vector4 OrigFlareColor;
            public bool HasFlareSettings;
            public bool HasSpikesSettings;
        }

        /// <summary>
        /// OrigEnabled is captured the first time the renderer is seen and is what suppression
        /// returns to.
        /// </summary>
        private class ScaledSunRendererHook
        {
            public Renderer Renderer;
            public bool OrigEnabled;
        }

        /// <summary>
        /// The per-slot arrays run parallel to OrigSharedMats and have the same length: index i
        /// always describes material slot i.
        /// </summary>
        private class KSCLightHook
        {
            public Renderer Renderer;
            /// <summary>
            /// Chosen once in TryRegisterSiteRenderer and never reclassified while the hook lives.
            /// </summary>
            public KSCLightRole Role;
            public bool IsSpriteShader;
            public bool IsParticlesAdditive;
            public bool HasEmissiveSlot;
            public bool OrigRendererEnabled;
            public Material[] OrigSharedMats;
            /// <summary>
            /// Per-slot copies that are edited instead of the shared originals; an entry stays null
            /// where the original slot was null.
            /// </summary>
            public Material[] ClonedMats;
            public bool[] MatIsSprite;
            public bool[] MatIsEmissive;
            public Texture[] OrigTextures;
            public Color[] OrigColors;
            /// <summary>
            /// Created only for KSCBeaconFlare hooks, inactive until ApplyKSCOverrides shows it at
            /// night in replace mode; may stay null if no bulb shader was found.
            /// </summary>
            public GameObject ReplacementBulb;
            public Material ReplacementMat;
        }

        /// <summary>
        /// RecountHooks counts the first three roles as runway, KSCBeaconFlare as beacon, and both
        /// building roles as buildings, with BuildingBeacon also counted as a beacon.
        /// </summary>
        private enum KSCLightRole
        {
            RunwayEdge = 0,
            RunwayEnd = 1,
            RunwayEndFlare = 2,
            KSCBeaconFlare = 3,
            BuildingWindow = 4,
            BuildingBeacon = 5
        }

        /// <summary>
        /// The smoke/grate texture and Alpha Blended exclusion runs first, so such a material is
        /// never a sprite even when another test would match. Example: "Particles/Alpha Blended"
        /// gives false; "Particles/Additive" or any "Unlit" shader gives true; an object named
        /// "fx_flare" gives true for any shader not excluded.
        /// </summary>
        private static bool IsMaterialSprite(Material m, string objName)
        {
            if (m == null || m.shader == null) return false;
            string shaderName = m.shader.name ?? "";
            Texture mainTex = SafeGetMainTexture(m);
            string texName = mainTex != null ? (mainTex.name ?? "") : "";

            // Exclude full-screen atmosphere/lens dirt planes with this stock shader.
            if (ContainsAny(texName, "smoke", "grate") || shaderName.IndexOf("Alpha Blended", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return shaderName.IndexOf("MaskedTexture", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ContainsAny(objName, "fx_flare", "flare_wide") ||
                   ContainsAny(texName, "ksc_fx_flare", "fx_flare") ||
                   shaderName.IndexOf("Particles/Additive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   shaderName.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   shaderName.IndexOf("Flare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   shaderName.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both tests are required: a shader named "...Emissive..." without an _EmissiveColor
        /// property does not count, and neither does an _EmissiveColor material whose shader name
        /// lacks "Emissive".
        /// </summary>
        private static bool IsMaterialEmissive(Material m)
        {
            if (m == null || m.shader == null) return false;
            string shaderName = m.shader.name ?? "";
            return m.HasProperty("_EmissiveColor") && shaderName.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Returns a shared 1x1 transparent texture. Created once, hideFlags prevent GC.
        private static Texture2D EnsureClearTexture()
        {
            // Unity's overloaded == also reports a destroyed texture as null, so the texture is
            // rebuilt if it was ever destroyed.
            if (_clearTex == null)
            {
                _clearTex = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    name = "PLF_ClearBlackTex",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _clearTex.SetPixel(0, 0, Color.clear);
                // Uploads the single pixel to the GPU; the false arguments skip mipmap generation
                // and keep the texture readable.
                _clearTex.Apply(false, false);
            }
            return _clearTex;
        }

        // Returns a shared white fallback mesh quad. Created once, hideFlags prevent GC.
        private static Mesh EnsureFallbackQuad()
        {
            if (_fallbackFullscreenQuad == null)
            {
                _fallbackFullscreenQuad = new Mesh { name = "PLF_SunFallbackQuad", hideFlags = HideFlags.HideAndDontSave };
                // Spans -1..1 on X and Y at z = 0, with UV (0,0) at the bottom-left corner and
                // (1,1) at the top-right.
                _fallbackFullscreenQuad.vertices = new[]
                {
                    new Vector3(-1, -1, 0), new Vector3(1, -1, 0),
                    new Vector3(1, 1, 0),   new Vector3(-1, 1, 0)
                };
                _fallbackFullscreenQuad.uv = new[]
                {
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1)
                };
                // Two triangles, (0,2,1) and (0,3,2), that together cover all four corners.
                _fallbackFullscreenQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                // Bounds of 100000 units per side keep bounds-based culling from rejecting the
                // quad wherever it is drawn.
                _fallbackFullscreenQuad.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            }
            return _fallbackFullscreenQuad;
        }

        // Cached FieldInfo handles for the private fields we read every frame.
        // Resolved once per distinct Type — avoids repeated GetField() string lookups in the draw loop.
        private static Type _cachedSunFlareType;
        /// <summary>
        /// Resolved for _cachedSunFlareType only; a field the type lacks stays null and callers
        /// treat it as absent.
        /// </summary>
        private static FieldInfo _fiSF_FlareRendering;
        private static FieldInfo _fiSF_ScreenMesh;
        private static FieldInfo _fiSF_SunflareGameObject;

        /// <summary>
        /// Holds a cache for a single type, so alternating between two different component types
        /// redoes the three GetField lookups on every switch.
        /// </summary>
        private static void EnsureSunFlareReflection(Type t)
        {
            if (t == null || _cachedSunFlareType == t) return;
            _cachedSunFlareType = t;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _fiSF_FlareRendering      = t.GetField("flareRendering",      flags);
            _fiSF_ScreenMesh          = t.GetField("screenMesh",           flags);
            _fiSF_SunflareGameObject  = t.GetField("sunflareGameObject",   flags);
        }

        /// <summary>
        /// The clear texture and the first bake come before RescanScene because
        /// ApplyScattererOverrides skips any slot whose replacement texture is still null. Both
        /// event handlers registered here are removed in OnDestroy.
        /// </summary>
        public void Initialize(ProceduralLensFlareController controller)
        {
            _controller = controller;
            _sceneStartTime = Time.unscaledTime;
            EnsureClearTexture();
            RebuildSunTextures();

            GameEvents.onFlightReady.Add(OnFlightSceneEvent);
            GameEvents.onVesselChange.Add(OnVesselChanged);

            RescanScene();
        }

        // Called when a flight scene becomes ready.
        // Resets the scene start time and immediately runs a full scan + apply.
        private void OnFlightSceneEvent()
        {
            // Restarting the clock reopens the 6-second fast-scan window used in the tracking
            // station.
            _sceneStartTime = Time.unscaledTime;
            RescanScene();
        }

        // Called when the player switches vessels within the same scene.
        private void OnVesselChanged(Vessel v)
        {
            RescanScene();
        }

        /// <summary>
        /// sunTexDirty only takes effect together with sunDirty, while kscTexDirty works on its
        /// own. Example: MarkDirty(true, false) sets both sun flags; MarkDirty(false, true, true)
        /// sets only the two site flags. Flags are only set here; Update and LateUpdate clear them.
        /// </summary>
        public void MarkDirty(bool sunDirty, bool kscDirty, bool kscTexDirty = false, bool sunTexDirty = true)
        {
            if (sunDirty)
            {
                _sunDirty = true;
                if (sunTexDirty) _sunTexDirty = true;
            }
            if (kscDirty) _kscDirty = true;
            if (kscTexDirty) _kscTexDirty = true;
        }

        // Full re-scan triggered externally (scene change or named scan timer).
        public void RescanScene()
        {
            // Setting both timers delays the next periodic scan by 2.5 s and the next
            // tracking-station scan by 0.25 s.
            _lastScanTime = Time.unscaledTime;
            _lastTrackingSunScanTime = _lastScanTime;
            ScanScattererSunflares();
            ScanScaledSpaceSun();
            // Site lights are only scanned and driven in the flight scene.
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                ScanSiteLights();
            }
            // Publishes the hook counts before applying, so the counts are current even if an
            // apply step throws.
            RecountHooks();

            // Mark all flags dirty so the full pipeline runs on the next Update frame.
            _sunDirty = true;
            // Applying below does not clear these flags, so the next Update repeats the sun push
            // and the next LateUpdate repeats the site pass.
            _kscDirty = true;
            _kscTexDirty = true;

            // Applies immediately instead of waiting for the next Update, so new hooks get
            // overrides in the same frame as the scan.
            ApplyScattererOverrides();
            ApplyScaledSunSuppression();
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                // Atlases are brought to the current tightness before ApplyKSCOverrides assigns
                // them to runway sprite materials.
                RebuildAllSharpenedAtlases();
                ApplyKSCOverrides();
            }
        }

        void Update()
        {
            // Runs in this order: fast tracking-station scan, periodic scan, sun rebake, atlas
            // rebuild, and finally the throttled sun push, so a rebake is pushed in the same
            // frame.
            if (_controller == null) return;
            float now = Time.unscaledTime;

            // ── Tracking-station aggressive scan: orbital sun may appear seconds later ──
            if (HighLogic.LoadedScene == GameScenes.TRACKSTATION &&
                _controller.OverrideScattererSunflare &&
                _sunHooks.Count == 0 &&
                (now - _sceneStartTime) < 6f &&
                (now - _lastTrackingSunScanTime) >= 0.25f)
            {
                _lastTrackingSunScanTime = now;
                int oldCount = _sunHooks.Count;
                ScanScattererSunflares();
                ScanScaledSpaceSun();
                // oldCount is always zero here because of the entry test, so a change means at
                // least one sun material was just found.
                if (_sunHooks.Count != oldCount)
                {
                    _sunDirty = true;
                    ApplyScattererOverrides();
                    ApplyScaledSunSuppression();
                }
            }

            // ── Normal rescan timer (2.5 second interval) ──
            if (now - _lastScanTime > 2.5f)
            {
                _lastScanTime = now;
                int oldSunCount = _sunHooks.Count;
                int oldKscCount = _kscHooks.Count;

                ScanScattererSunflares();
                ScanScaledSpaceSun();
                if (HighLogic.LoadedScene == GameScenes.FLIGHT)
                {
                    ScanSiteLights();
                }
                RecountHooks();

                // Hook count changed: re-apply to catch any new entries.
                if (_sunHooks.Count != oldSunCount) _sunDirty = true;
                // New site hooks need both an atlas pass and an override pass, so both flags are
                // set.
                if (_kscHooks.Count != oldKscCount) { _kscDirty = true; _kscTexDirty = true; }
            }

            // ── Sun sprite texture rebuild (throttled 0.06s) ──
            // Only runs when _sunTexDirty is set, and not at all while nothing is changing.
            if (_sunTexDirty && _controller.OverrideScattererSunflare && (now - _lastSunTexRebuildTime) >= 0.06f)
            {
                _lastSunTexRebuildTime = now;
                RebuildSunTextures();
                _sunTexDirty = false;
                _sunDirty = true;  // tex changed → push new tex to mats
            }

            // ── KSC runway atlas rebuild (only when atlases are marked dirty) ──
            if (_kscTexDirty && _controller.OverhaulKSCLights && HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                RebuildAllSharpenedAtlases();
                _kscTexDirty = false;
                _kscDirty = true;
            }

            // ── Sun mat param push (throttled 0.06s; 0.5s when stable) ──
            float sunInterval = _sunDirty ? 0.06f : 0.5f;
            if (now - _lastSunApplyTime >= sunInterval)
            {
                _lastSunApplyTime = now;
                ApplyScattererOverrides();
                _sunDirty = false;
            }
        }

        /// <summary>
        /// Suppression runs every frame. The site pass runs every frame while the overhaul is on;
        /// when it is off, only a pending _kscDirty makes it run, and that pass restores the
        /// originals.
        /// </summary>
        void LateUpdate()
        {
            if (_controller == null) return;
            ApplyScaledSunSuppression();
            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                if (_controller.OverhaulKSCLights || _kscDirty)
                {
                    ApplyKSCOverrides();
                    _kscDirty = false;
                }
            }
        }

        /// <summary>
        /// A value copy of the draw data of one hook, so the caller's list holds no references to
        /// the private hook class.
        /// </summary>
        public struct ScattererSunDrawEntry
        {
            public Material Mat;
            public Mesh ScreenMesh;
            public string FlareProp;
            public string SpikesProp;
            public string Ghost1Prop;
            public string Ghost2Prop;
            public string Ghost3Prop;
            public bool HasFlareColor;
            public Vector4 OrigFlareColor;
        }

        /// <summary>
        /// The output list is cleared first and stays empty when the override is off or either
        /// baked texture is missing, yet the three out textures are always assigned. Hooks without
        /// an owner component or with a disabled owner are skipped, so materials registered only by
        /// the Resources scan are never drawn here.
        /// </summary>
        public void FillActiveSunDrawEntries(List<ScattererSunDrawEntry> output,
                                             out Texture2D coreTex,
                                             out Texture2D spikesTex,
                                             out Texture2D clearTex)
        {
            output.Clear();
            coreTex = _sunCoreTex;
            spikesTex = _sunSpikesTex;
            clearTex = EnsureClearTexture();

            if (_controller == null || !_controller.OverrideScattererSunflare || coreTex == null || spikesTex == null)
                return;

            foreach (KeyValuePair<int, ScattererMatHook> kv in _sunHooks)
            {
                ScattererMatHook h = kv.Value;
                if (h.Mat == null || h.OwnerComponent == null || !h.OwnerComponent.isActiveAndEnabled)
                    continue;

                // Use type-cached FieldInfo handles — no string GetType() lookup per frame.
                EnsureSunFlareReflection(h.OwnerComponent.GetType());

                // Defaults to drawing: when the flareRendering field is missing or reading it
                // throws, the material is still included.
                bool flareEnabled = true;
                try
                {
                    if (_fiSF_FlareRendering != null)
                        flareEnabled = (bool)_fiSF_FlareRendering.GetValue(h.OwnerComponent);
                }
                catch { }
                if (!flareEnabled)
                    continue;

                // ScreenMesh cached on hook; resolve lazily if not yet bound.
                Mesh screenMesh = h.ScreenMesh;
                // A resolved mesh is stored on the hook; a failed resolve leaves null there, so it
                // is tried again on the next call.
                if (screenMesh == null)
                {
                    screenMesh = ResolveScreenMesh(h.OwnerComponent);
                    h.ScreenMesh = screenMesh;
                }
                // Every hook that has no screen mesh shares the one static fallback quad.
                if (screenMesh == null)
                    screenMesh = EnsureFallbackQuad();

                output.Add(new ScattererSunDrawEntry
                {
                    Mat              = h.Mat,
                    ScreenMesh       = screenMesh,
                    FlareProp        = h.FlareProp,
                    SpikesProp       = h.SpikesProp,
                    Ghost1Prop       = h.Ghost1Prop,
                    Ghost2Prop       = h.Ghost2Prop,
                    Ghost3Prop       = h.Ghost3Prop,
                    HasFlareColor    = h.HasFlareColor,
                    OrigFlareColor   = h.OrigFlareColor
                });
            }
        }

        /// <summary>
        /// Tries the component's screenMesh field first, then the MeshFilter on its
        /// sunflareGameObject; any reflection exception yields null. As a side effect, the static
        /// reflection cache now holds the owner's type.
        /// </summary>
        private static Mesh ResolveScreenMesh(MonoBehaviour owner)
        {
            if (owner == null) return null;

            EnsureSunFlareReflection(owner.GetType());
            try
            {
                if (_fiSF_ScreenMesh != null)
                {
                    Mesh m = _fiSF_ScreenMesh.GetValue(owner) as Mesh;
                    if (m != null) return m;
                }
                if (_fiSF_SunflareGameObject != null)
                {
                    GameObject go = _fiSF_SunflareGameObject.GetValue(owner) as GameObject;
                    if (go != null)
                    {
                        MeshFilter mf = go.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null)
                            return mf.sharedMesh;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Clamped Hermite step. The floor on the denominator prevents a division by zero when both
        /// edges are equal. Example: edges 0.76 and 0.99 with x = 0.875 give t = 0.5 and 0.5 * 0.5
        /// * (3 - 1) = 0.5.
        /// </summary>
        private static float GlslSmoothStep(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / Mathf.Max(0.00001f, edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Clamps every setting, returns early when all of them match the last bake within small
        /// tolerances, then fills two 512x512 arrays pixel by pixel and uploads them into the same
        /// two textures.
        /// </summary>
        private void RebuildSunTextures()
        {
            if (_controller == null) return;

            int spikeCount = ProceduralLensFlareController.SanitizeSunSpikeCount(_controller.SunSpikeCount);
            float spikeLen = Mathf.Clamp(_controller.SunSpikeLength, 0.15f, 1.0f);
            float spikeInt = Mathf.Max(0f, _controller.SunSpikeIntensity);
            float spikeSharp = Mathf.Clamp(_controller.SunSpikeSharpness, 0.1f, 1.0f);
            float secSpikes = Mathf.Clamp01(_controller.SunSecondarySpikes);
            float spikeAngle = Mathf.Clamp(_controller.SunSpikeAngle, -90f, 90f);
            float coreGain = Mathf.Max(0.25f, _controller.SunCoreHDRGain);
            float discSize = Mathf.Clamp(_controller.SunDiscSize, 0.05f, 1.0f);
            float haloInt = Mathf.Clamp(_controller.SunHaloIntensity, 0f, 2f);
            Color sunTint = _controller.SunTint;

            // Early-out: nothing visual changed since last bake.
            if (_sunCoreTex != null && _sunSpikesTex != null &&
                _lastBuiltSpikeCount   == spikeCount  &&
                Mathf.Abs(_lastBuiltSpikeLen   - spikeLen)   < 0.004f &&
                Mathf.Abs(_lastBuiltSpikeInt   - spikeInt)   < 0.008f &&
                Mathf.Abs(_lastBuiltSpikeSharp - spikeSharp) < 0.004f &&
                Mathf.Abs(_lastBuiltSecSpikes  - secSpikes)  < 0.004f &&
                Mathf.Abs(_lastBuiltSpikeAngle - spikeAngle) < 0.04f  &&
                Mathf.Abs(_lastBuiltCoreGain   - coreGain)   < 0.008f &&
                Mathf.Abs(_lastBuiltDiscSize   - discSize)   < 0.004f &&
                Mathf.Abs(_lastBuiltHaloInt    - haloInt)    < 0.004f &&
                Vector4.Distance(_lastBuiltSunTint, sunTint) < 0.004f)
            {
                return;
            }

            // Recorded before baking, so if the bake throws after both textures exist, the same
            // settings are not retried until one of them changes.
            _lastBuiltSpikeCount  = spikeCount;
            _lastBuiltSpikeLen    = spikeLen;
            _lastBuiltSpikeInt    = spikeInt;
            _lastBuiltSpikeSharp  = spikeSharp;
            _lastBuiltSecSpikes   = secSpikes;
            _lastBuiltSpikeAngle  = spikeAngle;
            _lastBuiltCoreGain    = coreGain;
            _lastBuiltDiscSize    = discSize;
            _lastBuiltHaloInt     = haloInt;
            _lastBuiltSunTint     = sunTint;

            try
            {
                // Half-float keeps values above 1, which the core reaches (peak gain up to 22); on
                // RGBA32 those values are clamped to 1.
                TextureFormat fmt = SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf)
                    ? TextureFormat.RGBAHalf
                    : TextureFormat.RGBA32;

                if (_sunCoreTex == null)
                {
                    // The last constructor argument marks the data as linear, so the pixel values
                    // are stored without sRGB conversion.
                    _sunCoreTex = new Texture2D(512, 512, fmt, false, true);
                    _sunCoreTex.name = "PLF_SunCoreHDR_512";
                    _sunCoreTex.wrapMode = TextureWrapMode.Clamp;
                    _sunCoreTex.filterMode = FilterMode.Bilinear;
                    _sunCoreTex.hideFlags = HideFlags.HideAndDontSave;
                }
                if (_sunSpikesTex == null)
                {
                    _sunSpikesTex = new Texture2D(512, 512, fmt, false, true);
                    _sunSpikesTex.name = "PLF_SunSpikesHDR_512";
                    _sunSpikesTex.wrapMode = TextureWrapMode.Clamp;
                    _sunSpikesTex.filterMode = FilterMode.Bilinear;
                    _sunSpikesTex.hideFlags = HideFlags.HideAndDontSave;
                }

                // Maps pixel centres to normalized coordinates: px 0 gives -255.5 / 255.5 = -1 and
                // px 511 gives +1. normSq is the square of 0.9 pixel in those units and later sets
                // a minimum spike width.
                float half = 255.5f;
                float normR = 1.0f / half;
                float normSq = (normR * 0.9f) * (normR * 0.9f);
                // A larger disc widens the core. Example: discSize 0.05 gives 0.03, 0.5 gives
                // 0.075 and 1.0 gives 0.125.
                float coreFalloff = Mathf.Lerp(0.025f, 0.125f, discSize);
                float invCoreFall = 1.0f / coreFalloff;
                // Example: coreGain 2 gives a peak of 6.4; the cap of 22 is reached at coreGain
                // 6.875. With coreGain 2 and haloInt 1, haloScale is 0.44.
                float peakGain = Mathf.Min(22f, coreGain * 3.2f);
                float haloDecay = Mathf.Lerp(24f, 9.5f, discSize);
                float haloScale = Mathf.Min(0.95f, coreGain * 0.22f) * haloInt;

                bool spikesEnabled = spikeCount > 0 && spikeInt > 0.001f;
                float rotRad = spikeAngle * Mathf.Deg2Rad;
                // Rays repeat every 2 * sectorStep = 2 pi / spikeCount and lie where the angle
                // equals sectorStep plus a whole number of periods. Example: 6 spikes give
                // sectorStep = 30 degrees, so primary rays at 30, 90, 150 degrees and so on,
                // before rotation.
                float sectorStep = spikesEnabled ? (float)(Math.PI / spikeCount) : (float)Math.PI;
                float twoPiSector = 2.0f * sectorStep;
                // Sharper settings thin the rays: sharpness 0.1 gives about 0.0182 and 1.0 gives
                // 0.0022.
                float widthBase = Mathf.Lerp(0.020f, 0.0022f, spikeSharp);

                // The floors keep the decay rates finite: at the minimum length of 0.15 the
                // primary decay length is floored to 0.05 and the secondary to 0.04.
                float invSpikeDecay = 1.0f / Mathf.Max(0.05f, spikeLen * 0.28f);
                float invSecDecay = 1.0f / Mathf.Max(0.04f, spikeLen * 0.16f);
                bool secEnabled = spikesEnabled && secSpikes > 0.001f;

                // Two new 262144-element arrays are allocated on every bake that gets past the
                // early-out.
                Color[] coreData = new Color[512 * 512];
                Color[] spikeData = new Color[512 * 512];

                for (int py = 0; py < 512; ++py)
                {
                    float dy = (py - half) * normR;
                    int row = py * 512;
                    for (int px = 0; px < 512; ++px)
                    {
                        float dx = (px - half) * normR;
                        float dSq = dx * dx + dy * dy;
                        // Everything at radius 0.99 or beyond is transparent in both textures,
                        // leaving a disc inscribed in the square.
                        if (dSq >= 0.9801f) // (0.99)^2
                        {
                            coreData[row + px] = Color.clear;
                            spikeData[row + px] = Color.clear;
                            continue;
                        }

                        float d = Mathf.Sqrt(dSq);
                        // Full strength up to radius 0.76, then a smooth fade to zero at 0.99, so
                        // neither texture ends in a hard edge.
                        float edge = d <= 0.76f ? 1.0f : 1.0f - GlslSmoothStep(0.76f, 0.99f, d);

                        float t = d * invCoreFall;
                        // The cutoff at t = 3.4 skips the Pow where the result is about exp(-24),
                        // which adds nothing visible.
                        float core = t < 3.4f ? Mathf.Exp(-Mathf.Pow(t, 2.6f)) : 0f;
                        float halo = haloScale > 0.0001f ? Mathf.Exp(-d * haloDecay) * haloScale : 0f;
                        // Example at the centre with coreGain 2 and haloInt 1: core = 1, halo =
                        // 0.44, edge = 1, so coreRaw = 6.4 + 0.44 = 6.84.
                        float coreRaw = (core * peakGain + halo) * edge;

                        // SunCore atlas -> packed directly into R/G/B at original brightness.
                        if (coreRaw > 0.0001f)
                        {
                            // Brightness whitens the tint: below 2.5 the plain tint is used, and
                            // at 11.5 or above it moves 85% towards white. Example: coreRaw 6.84
                            // gives tintMix 0.482, so a lerp of about 0.41 towards white.
                            float tintMix = Mathf.Clamp01((coreRaw - 2.5f) / 9.0f);
                            float r = Mathf.Lerp(sunTint.r, 1.0f, tintMix * 0.85f);
                            float g = Mathf.Lerp(sunTint.g, 1.0f, tintMix * 0.85f);
                            float b = Mathf.Lerp(sunTint.b, 1.0f, tintMix * 0.85f);
                            coreData[row + px] = new Color(coreRaw * r, coreRaw * g, coreRaw * b, Mathf.Clamp01(coreRaw));
                        }
                        else
                        {
                            coreData[row + px] = Color.clear;
                        }

                        if (!spikesEnabled)
                        {
                            spikeData[row + px] = Color.clear;
                            continue;
                        }

                        // C# % keeps the sign of the dividend, so negative results are wrapped
                        // into 0..2 * sectorStep on the next line.
                        float angle = Mathf.Atan2(dy, dx) + rotRad;
                        float angleMod = angle % twoPiSector;
                        if (angleMod < 0f) angleMod += twoPiSector;
                        float distSector = Mathf.Abs(angleMod - sectorStep);

                        // localY is the perpendicular distance from the nearest ray. Dividing by a
                        // width that grows with radius and never falls below 0.9 pixel gives a
                        // Gaussian profile across the ray.
                        float localY = d * Mathf.Sin(distSector);
                        float primWidth = widthBase * (0.45f + 1.25f * d);
                        float denPri = Mathf.Sqrt(primWidth * primWidth + normSq);
                        float axialPri = localY / denPri;

                        float priSpikeVal = 0f;
                        // The 4.5 cutoff skips pixels where exp(-20.25) is about 1.6e-9.
                        if (axialPri < 4.5f)
                        {
                            float asperity = Mathf.Lerp(1.0f, primWidth / denPri, 0.45f);
                            float diff = Mathf.Exp(-(axialPri * axialPri)) * asperity;
                            // Falls off exponentially along the ray and is further damped by 1 +
                            // 5.2 * d, so the rays thin out away from the centre.
                            float decay = Mathf.Exp(-d * invSpikeDecay) / (1.0f + d * 5.2f);
                            priSpikeVal = diff * decay;
                        }

                        // Secondary spikes sit halfway between the primary spikes.
                        float secSpikeVal = 0f;
                        if (secEnabled)
                        {
                            // Shifting by sectorStep puts secondary rays at angle 0 plus whole
                            // periods. Example: with 6 spikes, primaries at 30 and 90 degrees and
                            // secondaries at 0, 60 and 120 degrees.
                            float secAngleMod = (angle + sectorStep) % twoPiSector;
                            if (secAngleMod < 0f) secAngleMod += twoPiSector;

                            float secDistSector = Mathf.Abs(secAngleMod - sectorStep);
                            float secLocalY = d * Mathf.Sin(secDistSector);
                            float secWidth = widthBase * 0.72f * (0.5f + 1.2f * d);
                            float secDen = Mathf.Sqrt(secWidth * secWidth + normSq);
                            float secAxial = secLocalY / secDen;

                            if (secAxial < 4.5f)
                            {
                                float secAsperity = Mathf.Lerp(1.0f, secWidth / secDen, 0.45f);
                                float secDiff = Mathf.Exp(-(secAxial * secAxial)) * secAsperity;
                                float secDecay = Mathf.Exp(-d * invSecDecay) / (1.0f + d * 6.8f);
                                secSpikeVal = secDiff * secDecay * secSpikes;
                            }
                        }

                        float sSum = (priSpikeVal + secSpikeVal) * 0.85f;
                        float sRaw = (sSum * spikeInt) * edge;

                        // Soft compression: sRaw / (1 + sRaw) never reaches 1, so the spike value
                        // stays below 0.85. Example: sRaw = 1 gives 0.5 * 0.85 = 0.425.
                        float spikeVal = (sRaw / (1.0f + sRaw)) * 0.85f;
                        // Spikes near the core take up to 45% white, following the core profile,
                        // so they blend into the white-hot centre.
                        float spikeTintMix = core * 0.45f;
                        float sr = Mathf.Lerp(sunTint.r, 1.0f, spikeTintMix);
                        float sg = Mathf.Lerp(sunTint.g, 1.0f, spikeTintMix);
                        float sb = Mathf.Lerp(sunTint.b, 1.0f, spikeTintMix);
                        spikeData[row + px] = new Color(spikeVal * sr, spikeVal * sg, spikeVal * sb, Mathf.Clamp01(spikeVal));
                    }
                }

                // Apply uploads both arrays to the GPU; the false arguments skip mipmaps and keep
                // the textures readable.
                _sunCoreTex.SetPixels(coreData);
                _sunCoreTex.Apply(false, false);
                _sunSpikesTex.SetPixels(spikeData);
                _sunSpikesTex.Apply(false, false);
            }
            catch (Exception e)
            {
                Debug.LogError("[ProceduralLensFlares] Exception rebuilding sun textures: " + e);
            }
        }

        /// <summary>
        /// The first call for a texture captures it. Every call then applies the current tightness,
        /// which is a no-op when the entry was already built within 0.005 of it.
        /// </summary>
        private Texture2D GetOrBuildSharpenedAtlas(Texture origTex)
        {
            if (origTex == null || _controller == null) return null;
            int id = origTex.GetInstanceID();

            if (!_sharpenedAtlases.TryGetValue(id, out SharpenedAtlasEntry entry))
            {
                // CaptureReadableAtlas does the GPU blit + CPU math synchronously but
                // only runs once per atlas (on first encounter).
                entry = CaptureReadableAtlas(origTex);
                // A failed capture is not cached, so the capture is tried again on the next call
                // for the same texture.
                if (entry == null) return null;
                _sharpenedAtlases[id] = entry;
            }

            UpdateSharpenedAtlasEntry(entry, _controller.RunwayPinpointTightness);
            return entry.OutputTex;
        }

        // Rebuild all cached runway atlases from their stored normalized-intensity data.
        // Entries whose tightness hasn't changed are skipped.
        private void RebuildAllSharpenedAtlases()
        {
            if (_controller == null) return;
            // Tightness is read once for all entries; UpdateSharpenedAtlasEntry skips any entry
            // already built at it.
            float t = _controller.RunwayPinpointTightness;
            foreach (KeyValuePair<int, SharpenedAtlasEntry> kv in _sharpenedAtlases)
            {
                UpdateSharpenedAtlasEntry(kv.Value, t);
            }
        }

        // One-time GPU capture: blits origTex, stores normalized float[] intensity, releases pixels.
        // Called ONLY on first encounter — slider changes never re-trigger this.
        private static SharpenedAtlasEntry CaptureReadableAtlas(Texture source)
        {
            // Resolution is clamped to 16..512 per axis: a 1024x256 source is read at 512x256 and
            // an 8x8 source at 16x16, with the blit doing the scaling.
            try
            {
                int w = Mathf.Clamp(source.width, 16, 512);
                int h = Mathf.Clamp(source.height, 16, 512);

                // Blitting into a temporary render texture allows reading sources that are not
                // CPU-readable. ReadPixels reads from the active render texture, so the previous
                // one is saved and put back afterwards.
                RenderTexture currentRT = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(source, currentRT);
                RenderTexture.active = currentRT;
                Texture2D readTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                readTex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                readTex.Apply(false, false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(currentRT);

                Color[] crPixels = readTex.GetPixels();
                UnityEngine.Object.Destroy(readTex); // Release native memory.

                int cLen = crPixels.Length;
                float[] norm = new float[cLen];
                // Starting at 0.001 keeps invPeak finite: an all-black atlas normalizes to values
                // near zero instead of dividing by zero.
                float maxPeak = 0.001f;
                for (int i = 0; i < cLen; i++)
                {
                    Color c = crPixels[i];
                    // Brightest channel times alpha, with alpha floored at 0.05 so transparent but
                    // bright texels still count a little. Example: (1, 0.5, 0.2, 0.02) gives 1 *
                    // 0.05 = 0.05.
                    float peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * Mathf.Max(0.05f, c.a);
                    norm[i] = peak;
                    if (peak > maxPeak) maxPeak = peak;
                }
                float invPeak = 1f / maxPeak;
                // After this pass the brightest texel is 1 and every other texel is its fraction
                // of that peak.
                for (int i = 0; i < cLen; i++) norm[i] = Mathf.Clamp01(norm[i] * invPeak);

                // Left empty here; the first UpdateSharpenedAtlasEntry call fills it because
                // BuiltTightness starts at -1.
                Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                outTex.wrapMode = source.wrapMode;
                outTex.filterMode = FilterMode.Bilinear;

                return new SharpenedAtlasEntry
                {
                    OrigTexture        = source,
                    Width              = w,
                    Height             = h,
                    NormalizedIntensity = norm,
                    MaxPeak            = maxPeak,
                    OutputTex          = outTex,
                    BuiltTightness     = -1f
                };
            }
            catch (Exception e)
            {
                // A failure is logged as a warning and yields null, which GetOrBuildSharpenedAtlas
                // does not cache.
                Debug.LogWarning("[ProceduralLensFlares] Failed to capture runway atlas '" + source.name + "': " + e.Message);
                return null;
            }
        }

        // Writes sharpened pixels from cached normalized intensity into OutputTex.
        // Pure CPU — no Graphics.Blit, no GetPixels, no render target allocation.
        private static void UpdateSharpenedAtlasEntry(SharpenedAtlasEntry entry, float tightness)
        {
            if (entry == null || entry.OutputTex == null || entry.NormalizedIntensity == null) return;
            tightness = Mathf.Clamp(tightness, 0.2f, 4.0f);
            // Changes smaller than 0.005 leave the texture as it is.
            if (Mathf.Abs(entry.BuiltTightness - tightness) < 0.005f) return;
            entry.BuiltTightness = tightness;

            float thresh, exponent;
            if (tightness <= 2.5f)
            {
                float t = Mathf.Clamp01((tightness - 0.2f) / (2.5f - 0.2f));
                thresh = Mathf.Lerp(0.04f, 0.72f, t);
                exponent = Mathf.Lerp(0.9f, 6.5f, t * t);
            }
            else
            {
                float t = Mathf.Clamp01((tightness - 2.5f) / (4.0f - 2.5f));
                thresh = Mathf.Lerp(0.72f, 0.93f, t);
                exponent = Mathf.Lerp(6.5f, 16.0f, t);
            }

            int len = entry.NormalizedIntensity.Length;
            // A new pixel array is allocated on every rewrite; each output texel is grey with
            // alpha equal to its value.
            Color[] upPixels = new Color[len];
            for (int i = 0; i < len; i++)
            {
                float n = entry.NormalizedIntensity[i];
                if (n <= thresh)
                {
                    upPixels[i] = Color.clear;
                }
                else
                {
                    float val = Mathf.Pow(GlslSmoothStep(thresh, 1.0f, n), exponent);
                    upPixels[i] = new Color(val, val, val, val);
                }
            }
            entry.OutputTex.SetPixels(upPixels);
            entry.OutputTex.Apply(false, false);
        }

        /// <summary>
        /// Returns true if the texture is one of our own generated textures.
        /// Prevents the rescan logic from reading back PLF textures as "original" textures.
        /// </summary>
        private bool IsOurSunTexture(Texture tex)
        {
            if (tex == null) return false;
            return tex == _sunCoreTex || tex == _sunSpikesTex || tex == _clearTex;
        }

        /// <summary>
        /// Drops hooks whose material was destroyed, then finds materials in two passes: Material
        /// fields on components whose type name contains "SunFlare" (registered with that component
        /// as owner), then all loaded materials whose shader name contains both "scatterer" and
        /// "sunflare" (registered ownerless). Extinction shaders are excluded in both passes.
        /// </summary>
        private void ScanScattererSunflares()
        {
            // First pass: remove dead/null-mat hooks.
            // Collect the key list first; mutating the dict while iterating it throws.
            List<int> toRemove = null;
            foreach (KeyValuePair<int, ScattererMatHook> kvp in _sunHooks)
            {
                if (kvp.Value.Mat == null)
                {
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                    _sunHooks.Remove(toRemove[i]);
            }

            // Scan live SunFlare MonoBehaviours attached to game objects
            var flares = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var comp in flares)
            {
                if (comp == null) continue;
                var compType = comp.GetType();
                if (compType.Name.IndexOf("SunFlare", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Populate reflection cache for this Type (no-op if already cached).
                EnsureSunFlareReflection(compType);

                try
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var fields = compType.GetFields(flags);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i].FieldType != typeof(Material)) continue;
                        Material m = fields[i].GetValue(comp) as Material;
                        if (m == null || m.shader == null) continue;
                        string sName = m.shader.name ?? "";
                        if (sName.IndexOf("extinction", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        RegisterScattererMaterial(m, comp);
                    }
                }
                catch { }
            }

            // Also scan currently loaded materials to catch freshly registered ones.
            var allMats = Resources.FindObjectsOfTypeAll<Material>();
            foreach (Material m in allMats)
            {
                if (m == null || m.shader == null) continue;
                string sName = m.shader.name ?? "";
                if (sName.IndexOf("scatterer", StringComparison.OrdinalIgnoreCase) < 0 ||
                    sName.IndexOf("sunflare", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Skip extinction shaders, as above.
                if (sName.IndexOf("extinction", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // Registered without an owner: the hook gets no screen mesh and is left out of
                // FillActiveSunDrawEntries until the component pass supplies an owner.
                RegisterScattererMaterial(m, null);
            }
        }

        /// <summary>
        /// Caches the Renderers under the sun's scaled-space body so they can be suppressed
        /// while our sun sprite is active.
        /// </summary>
        private void ScanScaledSpaceSun()
        {
            // Clear dead renderer hooks (collect keys first, then remove).
            List<int> toRemove = null;
            foreach (KeyValuePair<int, ScaledSunRendererHook> kvp in _scaledSunHooks)
            {
                if (kvp.Value.Renderer == null)
                {
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                    _scaledSunHooks.Remove(toRemove[i]);
            }

            // Pruning has already happened, so a missing sun only stops new renderers from being
            // added.
            if (Planetarium.fetch == null || Planetarium.fetch.Sun == null)
                return;

            GameObject sunScaled = Planetarium.fetch.Sun.scaledBody;
            if (sunScaled == null)
                return;

            // Inactive children are included so their renderers are recorded before they first
            // appear.
            var renderers = sunScaled.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer ren in renderers)
            {
                if (ren == null) continue;
                int id = ren.GetInstanceID();
                if (!_scaledSunHooks.ContainsKey(id))
                {
                    _scaledSunHooks[id] = new ScaledSunRendererHook
                    {
                        Renderer = ren,
                        OrigEnabled = ren.enabled
                    };
                }
            }
        }

        /// <summary>
        /// Drives whether each cached scaled-space sun Renderer is suppressed.
        /// Called every frame from LateUpdate.
        /// </summary>
        private void ApplyScaledSunSuppression()
        {
            bool shouldSuppress = _controller != null && _controller.OverrideScattererSunflare && _sunHooks.Count > 0;

            foreach (KeyValuePair<int, ScaledSunRendererHook> kvp in _scaledSunHooks)
            {
                ScaledSunRendererHook h = kvp.Value;
                if (h.Renderer == null) continue;

                bool targetEnabled = !shouldSuppress && h.OrigEnabled;
                if (h.Renderer.enabled != targetEnabled)
                {
                    h.Renderer.enabled = targetEnabled;
                }
            }
        }

        // Single registration pathway — merges sunSpikes/_SunSpikes, sunFlare/sunGlare etc.
        private void RegisterScattererMaterial(Material m, MonoBehaviour ownerComp)
        {
            int id = m.GetInstanceID();
            if (_sunHooks.TryGetValue(id, out ScattererMatHook existing))
            {
                // Already in the dict — but the ownerComp reference may have just become
                // available (registered ownerless first, then a later MonoBehaviour pass
                // passes the actual component). Fill in missing owner
                // and screenMesh lazily rather than re-creating the hook.
                if (existing.OwnerComponent == null && ownerComp != null)
                {
                    existing.OwnerComponent = ownerComp;
                    existing.ScreenMesh = ResolveScreenMesh(ownerComp);
                }
                PopulateOriginalDataFromOwner(existing);
                return;
            }

            // The first candidate present on the material wins, so "sunSpikes" is preferred over
            // "_SunSpikes", and "sunFlare" over "sunGlare".
            string spikesProp = FindProp(m, "sunSpikes", "_SunSpikes");
            string flareProp  = FindProp(m, "sunFlare",  "_SunFlare", "sunGlare", "_SunGlare");

            // Only register materials that actually expose at least one sun-related property.
            // Without this guard every scatterer material (cloud shadows, ground fog, etc.)
            // lands in the dict and is processed in ApplyScattererOverrides every sun-apply cycle.
            if (string.IsNullOrEmpty(spikesProp) && string.IsNullOrEmpty(flareProp))
                return;

            ScattererMatHook hook = new ScattererMatHook
            {
                Mat            = m,
                OwnerComponent = ownerComp,
                ScreenMesh     = ResolveScreenMesh(ownerComp),
                SpikesProp     = spikesProp,
                FlareProp      = flareProp,
                Ghost1Prop     = FindProp(m, "sunGhost1", "_SunGhost1"),
                Ghost2Prop     = FindProp(m, "sunGhost2", "_SunGhost2"),
                Ghost3Prop     = FindProp(m, "sunGhost3", "_SunGhost3"),
                HasFlareSettings  = m.HasProperty("flareSettings"),
                HasSpikesSettings = m.HasProperty("spikesSettings")
            };

            // A zero or near-zero flareColor is ignored here, which leaves HasFlareColor false so
            // the owner's settings can still supply one.
            if (m.HasProperty("flareColor"))
            {
                Vector4 col = m.GetVector("flareColor");
                if (col.sqrMagnitude > 0.0001f)
                {
                    hook.HasFlareColor   = true;
                    hook.OrigFlareColor  = col;
                }
            }

            PopulateOriginalDataFromOwner(hook);
            _sunHooks[id] = hook;
        }

        // Reads the scatterer MonoBehaviour's settings dict, flareColor, and per-sprite texture slots.
        private void PopulateOriginalDataFromOwner(ScattererMatHook h)
        {
            if (h == null || h.OwnerComponent == null) return;

            try
            {
                Type t = h.OwnerComponent.GetType();

                IDictionary texDict = null;
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (fi.Name.IndexOf("texturesDictionary", StringComparison.OrdinalIgnoreCase) < 0 &&
                        !typeof(IDictionary).IsAssignableFrom(fi.FieldType))
                        continue;
                    IDictionary candidate = (fi.IsStatic ? fi.GetValue(null) : fi.GetValue(h.OwnerComponent)) as IDictionary;
                    if (candidate != null && candidate.Count > 0)
                    {
                        texDict              = candidate;
                        h.LastDictCount      = candidate.Count;
                        break;
                    }
                }

                // 0 when the member is missing or not an int; 0 lets both the V2 and the V1 branch
                // run.
                object svObj     = GetMemberValue(h.OwnerComponent, "syntaxVersion");
                int    syntaxVer = svObj is int ? (int)svObj : 0;
                h.DetectedSyntaxVersion = syntaxVer;

                // V2: settingsV2.flareColor / v2.flares[] / v2.ghosts[]
                object settingsV2 = GetMemberValue(h.OwnerComponent, "settingsV2");
                // V2 order: flares[0] is the main flare and flares[1] the spikes; ghosts[0..2] map
                // to Ghost1..Ghost3. Each texture path is looked up in the dictionary by suffix.
                if (settingsV2 != null && (syntaxVer == 2 || syntaxVer == 0))
                {
                    if (!h.HasFlareColor &&
                        TryReadVector4(GetMemberValue(settingsV2, "flareColor"), out Vector4 v2Color))
                    {
                        h.HasFlareColor  = true;
                        h.OrigFlareColor = v2Color;
                    }

                    if (texDict != null)
                    {
                        if (GetMemberValue(settingsV2, "flares") is IList v2Flares)
                        {
                            if (v2Flares.Count     > 0 && h.OrigFlare  == null)
                                h.OrigFlare  = FindTextureByPathSuffix(texDict, GetMemberValue(v2Flares[0], "texture") as string);
                            if (v2Flares.Count     > 1 && h.OrigSpikes == null)
                                h.OrigSpikes = FindTextureByPathSuffix(texDict, GetMemberValue(v2Flares[1], "texture") as string);
                        }
                        if (GetMemberValue(settingsV2, "ghosts") is IList v2Ghosts)
                        {
                            if (v2Ghosts.Count > 0 && h.OrigGhost1 == null)
                                h.OrigGhost1 = FindTextureByPathSuffix(texDict, GetMemberValue(v2Ghosts[0], "texture") as string);
                            if (v2Ghosts.Count > 1 && h.OrigGhost2 == null)
                                h.OrigGhost2 = FindTextureByPathSuffix(texDict, GetMemberValue(v2Ghosts[1], "texture") as string);
                            if (v2Ghosts.Count > 2 && h.OrigGhost3 == null)
                                h.OrigGhost3 = FindTextureByPathSuffix(texDict, GetMemberValue(v2Ghosts[2], "texture") as string);
                        }
                    }
                }

                // V1: settingsV1.flareColor / settingsV1.assetPath
                object settingsV1 = GetMemberValue(h.OwnerComponent, "settingsV1");
                // V1 runs when the version is 1, or when neither flare nor spikes has been found
                // yet, whatever the version.
                if (settingsV1 != null && (syntaxVer == 1 || (h.OrigFlare == null && h.OrigSpikes == null)))
                {
                    string ap = NormalizeSlashes(GetMemberValue(settingsV1, "assetPath") as string);
                    if (!string.IsNullOrEmpty(ap)) h.AssetPathFilter = ap;

                    if (!h.HasFlareColor &&
                        TryReadVector4(GetMemberValue(settingsV1, "flareColor"), out Vector4 v1Color))
                    {
                        h.HasFlareColor  = true;
                        h.OrigFlareColor = v1Color;
                    }

                    if (texDict != null && !string.IsNullOrEmpty(ap))
                    {
                        // V1 uses fixed file names under assetPath. Example: "Sun/Flares" looks
                        // for "Sun/Flares/sunFlare.png" and so on.
                        if (h.OrigFlare   == null) h.OrigFlare   = FindTextureByPathSuffix(texDict, ap + "/sunFlare.png");
                        if (h.OrigSpikes  == null) h.OrigSpikes  = FindTextureByPathSuffix(texDict, ap + "/sunSpikes.png");
                        if (h.OrigGhost1  == null) h.OrigGhost1  = FindTextureByPathSuffix(texDict, ap + "/Ghost1.png");
                        if (h.OrigGhost2  == null) h.OrigGhost2  = FindTextureByPathSuffix(texDict, ap + "/Ghost2.png");
                        if (h.OrigGhost3  == null) h.OrigGhost3  = FindTextureByPathSuffix(texDict, ap + "/Ghost3.png");
                    }
                }

                // Generic dictionary fallback when neither V1 nor V2 parsing found the flare or spikes.
                if (texDict != null && h.OrigFlare == null && h.OrigSpikes == null)
                {
                    AssignTexturesFromDictionaryByKeyword(h, texDict, h.AssetPathFilter);
                    // If the asset-path filter was too narrow, retry without it.
                    if (h.OrigFlare == null && h.OrigSpikes == null && !string.IsNullOrEmpty(h.AssetPathFilter))
                        AssignTexturesFromDictionaryByKeyword(h, texDict, null);
                }
            }
            catch { }
        }

        /// <summary>Reads a field or property by name via reflection. Returns null if not found.</summary>
        private static object GetMemberValue(object target, string memberName)
        {
            if (target == null || string.IsNullOrEmpty(memberName)) return null;
            Type t = target.GetType();
            FieldInfo fi = t.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi != null) return fi.GetValue(target);
            PropertyInfo pi = t.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pi != null && pi.CanRead) return pi.GetValue(target, null);
            return null;
        }

        /// <summary>
        /// Converts a reflected value into a Unity Vector4. Handles Vector4/Vector3 (.w=1)
        /// and Color types returned by Scatterer's settings objects.
        /// </summary>
        private static bool TryReadVector4(object obj, out Vector4 result)
        {
            if (obj is Vector4 v4)
            {
                if (v4.sqrMagnitude > 0.0001f) { result = v4; return true; }
            }
            else if (obj is Vector3 v3)
            {
                if (v3.sqrMagnitude > 0.0001f) { result = new Vector4(v3.x, v3.y, v3.z, 1f); return true; }
            }
            else if (obj is Color col)
            {
                Vector4 c4 = new Vector4(col.r, col.g, col.b, col.a);
                if (c4.sqrMagnitude > 0.0001f) { result = c4; return true; }
            }
            result = Vector4.zero;
            return false;
        }

        /// <summary>
        /// Case-insensitive suffix scan of a texturesDictionary (key: asset path, value: Texture).
        /// Tries an exact path-with-extension suffix match first, then a match on the path without extension.
        /// </summary>
        private Texture FindTextureByPathSuffix(IDictionary dict, string relPath)
        {
            if (dict == null || string.IsNullOrEmpty(relPath)) return null;
            string needle = NormalizeSlashes(relPath).TrimStart('/');
            if (string.IsNullOrEmpty(needle)) return null;

            // Pass 1 — exact path-with-extension suffix match
            foreach (DictionaryEntry kv in dict)
            {
                string k = kv.Key as string;
                Texture t = kv.Value as Texture;
                if (string.IsNullOrEmpty(k) || t == null) continue;
                if (IsOurSunTexture(t)) continue; // Skip our own sun textures
                string normK = NormalizeSlashes(k);
                if (normK.EndsWith(needle, StringComparison.OrdinalIgnoreCase))
                    return t;
            }

            // Pass 2 — match by file-stem only (extension-agnostic, handles dict extensions != expected)
            string wantedStem = System.IO.Path.ChangeExtension(needle, null);
            if (!string.IsNullOrEmpty(wantedStem))
            {
                foreach (DictionaryEntry kv in dict)
                {
                    string k = kv.Key as string;
                    Texture t = kv.Value as Texture;
                    if (string.IsNullOrEmpty(k) || t == null) continue;
                    if (IsOurSunTexture(t)) continue;
                    string stem = System.IO.Path.ChangeExtension(NormalizeSlashes(k), null);
                    if (!string.IsNullOrEmpty(stem) && stem.EndsWith(wantedStem, StringComparison.OrdinalIgnoreCase))
                        return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Final-resort keyword assignment: scans the full texture dictionary for files whose
        /// names contain sprite-related keywords and assigns them to un-populated ScattererMatHook slots.
        /// </summary>
        private void AssignTexturesFromDictionaryByKeyword(ScattererMatHook h, IDictionary dict, string pathFilter)
        {
            foreach (DictionaryEntry kv in dict)
            {
                string k = kv.Key as string;
                Texture t = kv.Value as Texture;
                if (string.IsNullOrEmpty(k) || t == null) continue;

                // Skip our own sun textures — never re-assign PLF textures as original textures
                if (IsOurSunTexture(t)) continue;

                string normK = NormalizeSlashes(k);
                if (!string.IsNullOrEmpty(pathFilter) && normK.IndexOf(pathFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                string stem = System.IO.Path.GetFileNameWithoutExtension(normK);
                if (string.IsNullOrEmpty(stem)) continue;

                // Specific checks first so spike/ghost textures never fall into the generic flare slot.
                if (h.OrigSpikes == null && ContainsAny(stem, "spike"))
                    h.OrigSpikes = t;
                else if (h.OrigGhost1 == null && ContainsAny(stem, "ghost1", "ghost_1"))
                    h.OrigGhost1 = t;
                else if (h.OrigGhost2 == null && ContainsAny(stem, "ghost2", "ghost_2"))
                    h.OrigGhost2 = t;
                else if (h.OrigGhost3 == null && ContainsAny(stem, "ghost3", "ghost_3"))
                    h.OrigGhost3 = t;
                else if (h.OrigFlare == null && !ContainsAny(stem, "ghost", "spike") &&
                         ContainsAny(stem, "sunflare", "sunglare", "flare", "glare"))
                    // Exclude compound names like "ghost_1_flare" — those belong to secondary sprites.
                    h.OrigFlare = t;
            }
        }

        private static string NormalizeSlashes(string s)
        {
            return string.IsNullOrEmpty(s) ? s : s.Replace('\\', '/');
        }

        /// <summary>
        /// Returns null when the material has none of the candidates; the material must not be
        /// null.
        /// </summary>
        private static string FindProp(Material m, params string[] candidates)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                if (m.HasProperty(candidates[i])) return candidates[i];
            }
            return null;
        }

        /// <summary>
        /// Runs on every sun push. With the override on, the flare and spikes slots get the baked
        /// textures, or the clear texture when the controller reports an HDR camera, and ghost
        /// slots get the clear texture when suppressed or unknown. With it off, each previously
        /// overridden material is restored once.
        /// </summary>
        private void ApplyScattererOverrides()
        {
            bool shouldOverride = _controller != null && _controller.OverrideScattererSunflare;
            bool suppressGhosts = _controller != null && _controller.SuppressScattererGhosts;
            bool isHDR = _controller != null && _controller.HasTUFX && _controller.IsActiveCameraHDR;
            Texture2D clearTex = EnsureClearTexture();

            // sunGhost* are cleared when ghost suppression is enabled.
            // FlareProp/SpikesProp get our replacement atlases (or the clear texture under HDR).
            foreach (KeyValuePair<int, ScattererMatHook> kv in _sunHooks)
            {
                ScattererMatHook h = kv.Value;
                if (h.Mat == null) continue;

                // Reconnect to late-arriving textures (GameDatabase still finishing load).
                if (h.OrigFlare == null || h.OrigSpikes == null)
                    PopulateOriginalDataFromOwner(h);

                if (shouldOverride)
                {
                    Texture overrideFlare  = isHDR ? clearTex : _sunCoreTex;
                    Texture overrideSpikes = isHDR ? clearTex : _sunSpikesTex;

                    if (!string.IsNullOrEmpty(h.SpikesProp) && overrideSpikes != null)
                        h.Mat.SetTexture(h.SpikesProp, overrideSpikes);
                    if (!string.IsNullOrEmpty(h.FlareProp) && overrideFlare != null)
                        h.Mat.SetTexture(h.FlareProp, overrideFlare);

                    if (!string.IsNullOrEmpty(h.Ghost1Prop))
                        h.Mat.SetTexture(h.Ghost1Prop, (suppressGhosts || h.OrigGhost1 == null) ? clearTex : h.OrigGhost1);
                    if (!string.IsNullOrEmpty(h.Ghost2Prop))
                        h.Mat.SetTexture(h.Ghost2Prop, (suppressGhosts || h.OrigGhost2 == null) ? clearTex : h.OrigGhost2);
                    if (!string.IsNullOrEmpty(h.Ghost3Prop))
                        h.Mat.SetTexture(h.Ghost3Prop, (suppressGhosts || h.OrigGhost3 == null) ? clearTex : h.OrigGhost3);

                    // Without HDR the RGB of flareColor is set to white so the tint baked into the
                    // generated textures is not multiplied again, and the original w is kept. Under
                    // HDR the material gets its original flareColor back, since the camera hook
                    // whitens it per draw. Without a recorded flareColor the property is left
                    // alone, and restore then does not touch it either.
                    if (h.HasFlareColor)
                        h.Mat.SetVector("flareColor", isHDR ? h.OrigFlareColor : new Vector4(1f, 1f, 1f, h.OrigFlareColor.w));

                    h.WasOverridden = true;
                }
                else if (h.WasOverridden)
                {
                    RestoreScattererHook(h);
                    h.WasOverridden = false;
                }
            }
        }

        /// <summary>
        /// Slots whose original is unknown get the clear texture rather than keeping the baked
        /// replacement.
        /// </summary>
        private static void RestoreScattererHook(ScattererMatHook h)
        {
            if (h.Mat == null) return;
            Texture2D clearTex = EnsureClearTexture();
            if (!string.IsNullOrEmpty(h.SpikesProp))
                h.Mat.SetTexture(h.SpikesProp, h.OrigSpikes != null ? h.OrigSpikes : clearTex);
            if (!string.IsNullOrEmpty(h.FlareProp))
                h.Mat.SetTexture(h.FlareProp, h.OrigFlare != null ? h.OrigFlare : clearTex);
            if (!string.IsNullOrEmpty(h.Ghost1Prop))
                h.Mat.SetTexture(h.Ghost1Prop, h.OrigGhost1 != null ? h.OrigGhost1 : clearTex);
            if (!string.IsNullOrEmpty(h.Ghost2Prop))
                h.Mat.SetTexture(h.Ghost2Prop, h.OrigGhost2 != null ? h.OrigGhost2 : clearTex);
            if (!string.IsNullOrEmpty(h.Ghost3Prop))
                h.Mat.SetTexture(h.Ghost3Prop, h.OrigGhost3 != null ? h.OrigGhost3 : clearTex);

            if (h.HasFlareColor) h.Mat.SetVector("flareColor", h.OrigFlareColor);
        }

        /// <summary>
        /// Drops hooks of destroyed renderers, then walks every renderer, active or not, under the
        /// collected site roots. Replacement bulbs and anything under a vessel Part are skipped,
        /// and the visited set stops a renderer reachable from two overlapping roots from being
        /// handled twice.
        /// </summary>
        private void ScanSiteLights()
        {
            List<int> removeKeys = null;
            foreach (KeyValuePair<int, KSCLightHook> kv in _kscHooks)
            {
                // A renderer that has been destroyed drops its hook. Its replacement bulb, bulb
                // material and cloned materials are destroyed with it.
                if (kv.Value.Renderer == null)
                {
                    DestroyKSCHookObjects(kv.Value);
                    if (removeKeys == null) removeKeys = new List<int>();
                    removeKeys.Add(kv.Key);
                }
            }
            if (removeKeys != null)
            {
                for (int i = 0; i < removeKeys.Count; i++)
                    _kscHooks.Remove(removeKeys[i]);
            }

            List<Transform> kscRoots = CollectSiteRoots();
            HashSet<int> visited = new HashSet<int>();

            for (int r = 0; r < kscRoots.Count; r++)
            {
                Renderer[] all = kscRoots[r].GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    Renderer ren = all[i];
                    if (ren == null) continue;
                    // Bulbs are created as children of hooked renderers, so without this test they
                    // would be picked up as site lights.
                    if (ren.gameObject.name == "PLF_HDRBulb") continue;
                    if (ren.GetComponentInParent<Part>() != null) continue;

                    int id = ren.GetInstanceID();
                    if (!visited.Add(id)) continue;

                    TryRegisterSiteRenderer(ren);
                }
            }
        }

        /// <summary>
        /// The done set holds transform instance IDs, so a transform that is both the space centre
        /// and a city root is listed once.
        /// </summary>
        private List<Transform> CollectSiteRoots()
        {
            List<Transform> roots = new List<Transform>();
            HashSet<int>    done  = new HashSet<int>();

            // KSC center (from SpaceCenter.Instance.transform)
            Vector3 kscCenter = Vector3.zero;
            bool hasKscCenter = false;
            if (SpaceCenter.Instance != null)
            {
                Transform kscTr = SpaceCenter.Instance.transform;
                if (done.Add(kscTr.GetInstanceID()))
                    roots.Add(kscTr);
                kscCenter = kscTr.position;
                hasKscCenter = true;
            }

            // Record vessel position once.
            Vector3 vesselPos = Vector3.zero;
            bool hasVesselPos = false;
            if (FlightGlobals.ActiveVessel != null)
            {
                vesselPos = FlightGlobals.ActiveVessel.transform.position;
                hasVesselPos = true;
            }

            // World sites via PQSCity/PQSCity2: included by distance or by site name.
            PQSCity[] pqsCities = FindObjectsOfType<PQSCity>();
            for (int i = 0; i < pqsCities.Length; i++)
            {
                if (pqsCities[i] == null) continue;
                Transform tr = pqsCities[i].transform;
                if (!ShouldIncludeSiteTransform(tr, pqsCities[i].name, kscCenter, hasKscCenter, vesselPos, hasVesselPos)) continue;
                if (done.Add(tr.GetInstanceID())) roots.Add(tr);
            }
            PQSCity2[] pqsCities2 = FindObjectsOfType<PQSCity2>();
            for (int i = 0; i < pqsCities2.Length; i++)
            {
                if (pqsCities2[i] == null) continue;
                Transform tr = pqsCities2[i].transform;
                if (!ShouldIncludeSiteTransform(tr, pqsCities2[i].name, kscCenter, hasKscCenter, vesselPos, hasVesselPos)) continue;
                if (done.Add(tr.GetInstanceID())) roots.Add(tr);
            }

            // Scene-placed destructible buildings.
            DestructibleBuilding[] buildings = FindObjectsOfType<DestructibleBuilding>();
            for (int i = 0; i < buildings.Length; i++)
            {
                if (buildings[i] == null) continue;
                Transform tr = buildings[i].transform;
                // No name filter for buildings — only a distance filter
                // (within 5km of KSC origin OR 15km of active vessel).
                bool nearKsc     = hasKscCenter  && Vector3.Distance(tr.position, kscCenter) < 5000f;
                bool nearVessel  = hasVesselPos   && Vector3.Distance(tr.position, vesselPos) < 15000f;
                if (!(nearKsc || nearVessel)) continue;
                if (done.Add(tr.GetInstanceID())) roots.Add(tr);
            }

            return roots;
        }

        /// <summary>
        /// Cheap distance test first (zero allocations); name scan only if distance fails.
        /// </summary>
        private static bool ShouldIncludeSiteTransform(
            Transform tr,
            string siteName,
            Vector3 kscCenter,
            bool hasKscCenter,
            Vector3 vesselPos,
            bool hasVesselPos)
        {
            if (hasKscCenter && Vector3.Distance(tr.position, kscCenter) < 5000f)
                return true;
            if (hasVesselPos && Vector3.Distance(tr.position, vesselPos) < 15000f)
                return true;

            return ContainsAny(siteName ?? "",
                "KSC", "Runway", "LaunchPad", "Launch", "Airfield",
                "Desert", "Dessert", "Woomerang", "Island", "Baikerbanur",
                "Cove", "Crater", "Glacier", "VAB", "SPH",
                "Tracking", "Crawler", "Admin", "Mission", "RnD", "Astronaut");
        }

        /// <summary>
        /// Registers each renderer at most once. Slots are classified, originals recorded and
        /// clones made, then a role is chosen in priority order: beacon flare, runway-end flare,
        /// runway end, runway edge, named sprite beacon, and finally building beacon or window.
        /// </summary>
        private void TryRegisterSiteRenderer(Renderer ren)
        {
            int id = ren.GetInstanceID();
            if (_kscHooks.ContainsKey(id)) return;

            // sharedMaterials avoids cloning every material on renderers we only inspect.
            Material[] mats = ren.sharedMaterials;
            if (mats == null || mats.Length == 0) return;

            string objName = ren.gameObject.name ?? "";
            if (ContainsAny(objName, "smoke", "steam", "dust", "grate", "padfx")) return;

            // Also check parent transforms for runway/airfield-named ancestors.
            bool parentIsRunway = IsUnderHierarchy(ren.transform.parent, "runway");
            // Because && binds tighter than ||, this is true for any ancestor named
            // "desert_airfield" or "dessert_airfield", or for an ancestor containing "airfield"
            // when some ancestor also contains "desert" or "dessert".
            bool parentIsAirfield = IsUnderHierarchy(ren.transform.parent, "desert_airfield")
                                || IsUnderHierarchy(ren.transform.parent, "dessert_airfield")
                                || IsUnderHierarchy(ren.transform.parent, "airfield")
                                && (IsUnderHierarchy(ren.transform.parent, "desert")
                                    || IsUnderHierarchy(ren.transform.parent, "dessert"));

            // Classify the renderer from all its materials — not just the first one.
            // A sprite sub-object may share the same renderer object as a beacon mesh,
            // so we accumulate IsSprite / IsEmissive flags across every slot.
            bool isSprite = false;
            bool hasLightSlot = false;
            bool isParticlesAdditive = false;
            bool isMaskedOrBillboard = false;
            bool isFlareSprite = false;
            bool hasEmissiveSlot = false;

            for (int si = 0; si < mats.Length; si++)
            {
                Material slot = mats[si];
                if (slot == null || slot.shader == null) continue;
                string sName = slot.shader.name ?? "";
                Texture slotTex = SafeGetMainTexture(slot);
                string  sTex    = slotTex != null ? (slotTex.name ?? "") : "";

                if (ContainsAny(sTex, "smoke", "grate") ||
                    sName.IndexOf("Alpha Blended", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue; // Skip full-screen haze/lens/debris materials.

                bool slotMasked = sName.IndexOf("MaskedTexture", StringComparison.OrdinalIgnoreCase) >= 0;
                bool slotFlareSprite = slotMasked ||
                    ContainsAny(objName, "fx_flare", "flare_wide") ||
                    ContainsAny(sTex, "ksc_fx_flare", "fx_flare");
                bool slotAdditive = sName.IndexOf("Particles/Additive", StringComparison.OrdinalIgnoreCase) >= 0;
                bool slotSprite   = IsMaterialSprite(slot, objName);
                bool slotEmissive = IsMaterialEmissive(slot);

                // Additive, masked and flare-sprite flags only count on sprite or emissive slots.
                if (slotSprite || slotEmissive)
                {
                    hasLightSlot = true;
                    if (slotSprite)  isSprite = true;
                    if (slotEmissive) hasEmissiveSlot = true;
                    if (slotAdditive)        isParticlesAdditive = true;
                    if (slotMasked)          isMaskedOrBillboard = true;
                    if (slotFlareSprite)     isFlareSprite = true;
                }
            }

            // Renderers without a sprite or emissive slot are not stored, so every scan inspects
            // them again.
            if (!hasLightSlot) return;

            KSCLightHook hook = new KSCLightHook
            {
                Renderer            = ren,
                IsSpriteShader      = isSprite,
                IsParticlesAdditive = isParticlesAdditive,
                HasEmissiveSlot     = hasEmissiveSlot,
                OrigRendererEnabled = ren.enabled,
                OrigSharedMats      = mats,
                ClonedMats          = new Material[mats.Length],
                MatIsSprite         = new bool[mats.Length],
                MatIsEmissive       = new bool[mats.Length],
                OrigTextures        = new Texture[mats.Length],
                OrigColors          = new Color[mats.Length]
            };

            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                hook.MatIsSprite[i]   = IsMaterialSprite(mats[i], objName);
                hook.MatIsEmissive[i] = IsMaterialEmissive(mats[i]);
                // Every non-null slot is cloned at registration, even for roles that never assign
                // the clones; DestroyKSCHookObjects frees them.
                hook.ClonedMats[i]    = new Material(mats[i]);
                hook.ClonedMats[i].hideFlags = HideFlags.HideAndDontSave;
                hook.OrigTextures[i]  = SafeGetMainTexture(mats[i]);
                // The color recorded is _EmissiveColor for non-sprite slots and _TintColor first
                // for sprite slots, or white when the slot has no color property.
                hook.OrigColors[i]    = ReadMatColor(mats[i], PickColorProperty(mats[i], hook.MatIsSprite[i]));
            }

            // Role tests on texture names look only at the texture of slot 0.
            Texture primaryTex = (hook.OrigTextures.Length > 0) ? hook.OrigTextures[0] : null;
            string primaryTexName = primaryTex != null ? (primaryTex.name ?? "") : "";

            // The flare_wide_01 variant is the runway-end flare.
            bool isRunwayEndFlareVariant =
                ContainsAny(objName, "flare_wide_01") ||
                ContainsAny(primaryTexName, "flare_wide_01");

            // The other flare_wide variants are always treated as beacon flares.
            bool isBeaconFlareVariant =
                ContainsAny(objName, "flare_wide_02", "flare_wide_03") ||
                ContainsAny(primaryTexName, "flare_wide_02", "flare_wide_03");

            // Example: a masked-shader renderer under a "runway" ancestor that is not a
            // flare_wide_01 variant still becomes a beacon flare; an fx_flare sprite outside
            // runway and airfield hierarchies does too.
            bool isBeaconFlare = isBeaconFlareVariant ||
                (isMaskedOrBillboard && !isRunwayEndFlareVariant) ||
                (!parentIsRunway && !parentIsAirfield && isFlareSprite && !isRunwayEndFlareVariant);

            // Excludes any renderer with a sprite slot, so end and approach lights are always mesh
            // or emissive lights.
            bool isRunwayEndLight = !isSprite &&
                ContainsAny(objName, "light_large", "runway_light", "papi", "vasi", "glide", "slope", "flood");

            bool isRunwayEdge = parentIsRunway ||
                (parentIsAirfield &&
                 (isSprite ||
                  ContainsAny(objName, "_lights", "edge", "runway", "strip", "end09", "end27", "section") ||
                  ContainsAny(primaryTexName, "vab_interior_lights", "runway_lights")));

            if (isBeaconFlare)
            {
                hook.Role = KSCLightRole.KSCBeaconFlare;
                // MeshFilter.sharedMesh.bounds gives the mesh-LOCAL bounds — use .center, not
                // ren.transform.InverseTransformPoint(ren.bounds.center).
                MeshFilter mf = ren.GetComponent<MeshFilter>();
                // The bulb sits at the centre of the mesh bounds in the renderer's local space, or
                // at its pivot when there is no mesh.
                Vector3 localPos = (mf != null && mf.sharedMesh != null)
                    ? mf.sharedMesh.bounds.center
                    : Vector3.zero;
                CreateLocalHDRPinpointBulb(ren.transform, localPos, 0.55f,
                                           _controller.KSCBeaconColor,
                                           out hook.ReplacementBulb, out hook.ReplacementMat);
            }
            else if ((parentIsRunway || parentIsAirfield) && (isRunwayEndFlareVariant || isFlareSprite))
            {
                hook.Role = KSCLightRole.RunwayEndFlare;
            }
            else if ((parentIsRunway || parentIsAirfield) && isRunwayEndLight)
            {
                // Runway end / approach lights under runway/airfield hierarchy.
                hook.Role = KSCLightRole.RunwayEnd;
            }
            else if (isRunwayEdge)
            {
                hook.Role = KSCLightRole.RunwayEdge;

                // Emissive edge lights in replace mode are driven through the emissive slot;
                // otherwise prepare sharpened atlases for the sprite path.
                if (!hook.HasEmissiveSlot || (_controller != null && !_controller.ReplaceKSCBeaconFlares))
                {
                    for (int i = 0; i < hook.OrigTextures.Length; i++)
                    {
                        if (hook.MatIsSprite[i] && hook.OrigTextures[i] != null)
                        {
                            GetOrBuildSharpenedAtlas(hook.OrigTextures[i]); // Cached inside GetOrBuildSharpenedAtlas.
                        }
                    }
                }
            }
            else if (isSprite &&
                     (ContainsAny(objName, "flare", "beacon", "strobe") ||
                      ContainsAny(primaryTexName, "flare", "beacon")))
            {
                hook.Role = KSCLightRole.KSCBeaconFlare;
                MeshFilter mf = ren.GetComponent<MeshFilter>();
                Vector3 localPos = (mf != null && mf.sharedMesh != null)
                    ? mf.sharedMesh.bounds.center
                    : Vector3.zero;
                CreateLocalHDRPinpointBulb(ren.transform, localPos, 0.55f,
                                           _controller.KSCBeaconColor,
                                           out hook.ReplacementBulb, out hook.ReplacementMat);
            }
            else
            {
                // Example: an original color of (0.9, 0.3, 0.2) has red above 1.4 times both other
                // channels, so it becomes a building beacon; (1, 0.9, 0.72) becomes a window.
                Color levelCol = hook.OrigColors.Length > 0 ? hook.OrigColors[0] : Color.white;
                bool isRedSignal = (levelCol.r > (levelCol.g * 1.4f) &&
                                    levelCol.r > (levelCol.b * 1.4f)) ||
                                    ContainsAny(objName, "beacon", "strobe", "warning",
                                                "redlight", "red_light", "obstruction");
                hook.Role = isRedSignal ? KSCLightRole.BuildingBeacon : KSCLightRole.BuildingWindow;
            }

            _kscHooks[id] = hook;
        }

        /// <summary>
        /// Tries the three shaders in order and returns nulls when none is found or there is no
        /// parent, in which case the beacon has no bulb and ApplyKSCOverrides skips it. The sphere
        /// is scaled to the requested world diameter and starts inactive.
        /// </summary>
        private static void CreateLocalHDRPinpointBulb(Transform parent, Vector3 localPos, float diameterMeters, Color baseCol, out GameObject bulb, out Material mat)
        {
            bulb = null;
            mat = null;

            const string BulbShader1 = "KSP/Emissive/Diffuse";
            const string BulbShader2 = "KSP/Unlit";
            const string BulbShader3 = "Unlit/Color";
            Shader hdrShader = Shader.Find(BulbShader1);
            if (hdrShader == null) { hdrShader = Shader.Find(BulbShader2); }
            if (hdrShader == null) { hdrShader = Shader.Find(BulbShader3); }
            if (hdrShader == null || parent == null)
            {
                return;
            }

            bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bulb.name = "PLF_HDRBulb";
            bulb.layer = 0; // Default layer so main-pass bloom picks it up
            bulb.transform.SetParent(parent, false);
            bulb.transform.localPosition = localPos;
            bulb.transform.localRotation = Quaternion.identity;
            ApplyWorldDiameterScale(bulb.transform, parent, diameterMeters);

            // Looked up by type name and removed so the bulb takes no part in physics; Destroy
            // takes effect at the end of the frame.
            Component col = bulb.GetComponent("Collider");
            if (col != null) Destroy(col);

            mat = new Material(hdrShader);
            mat.hideFlags = HideFlags.HideAndDontSave;

            if (mat.HasProperty("_MainTex"))     mat.SetTexture("_MainTex",    Texture2D.whiteTexture);
            if (mat.HasProperty("_Emissive"))    mat.SetTexture("_Emissive",   Texture2D.whiteTexture);
            // A black base color leaves only the emissive term visible under the emissive shader;
            // the night color is written later by SetBulbColor.
            if (mat.HasProperty("_Color"))       mat.SetColor("_Color", Color.black);
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", baseCol);

            MeshRenderer mr = bulb.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            bulb.SetActive(false);
        }

        /// <summary>
        /// Sets bulbTr.localScale to achieve diameterMeters in world space regardless of
        /// the parent's lossyScale.
        ///
        /// Formula: localScale = diameterMeters / abs(parentLossyScalePerAxis)
        /// World size after hierarchy multiplication: localScale × parentLossyScale = diameterMeters
        /// </summary>
        private static void ApplyWorldDiameterScale(Transform bulbTr, Transform parent, float diameterMeters)
        {
            Vector3 ps = parent.lossyScale;
            float sx = Mathf.Abs(ps.x) > 0.001f ? diameterMeters / Mathf.Abs(ps.x) : diameterMeters;
            float sy = Mathf.Abs(ps.y) > 0.001f ? diameterMeters / Mathf.Abs(ps.y) : diameterMeters;
            float sz = Mathf.Abs(ps.z) > 0.001f ? diameterMeters / Mathf.Abs(ps.z) : diameterMeters;
            bulbTr.localScale = new Vector3(sx, sy, sz);
        }

        /// <summary>
        /// Uses the space centre's body, or the home body otherwise. The dot product of local up
        /// and sun direction is the sine of the sun's elevation: 0.025 or more gives 0 (day), -0.04
        /// or less gives 1 (night), and -0.0075 gives 0.5.
        /// </summary>
        private float ComputeLocalNightFactor(Vector3 worldPos)
        {
            if (Planetarium.fetch == null || Planetarium.fetch.Sun == null)
                return 0f;

            CelestialBody body = (SpaceCenter.Instance != null && SpaceCenter.Instance.cb != null) ? SpaceCenter.Instance.cb : FlightGlobals.GetHomeBody();
            if (body == null) return 0f;

            // The differences are taken in double precision before being cast to float, which
            // keeps the directions accurate at planetary distances.
            Vector3d worldPosD = new Vector3d(worldPos.x, worldPos.y, worldPos.z);
            Vector3 localUp = ((Vector3)(worldPosD - body.position)).normalized;
            Vector3 sunDir = ((Vector3)(Planetarium.fetch.Sun.position - worldPosD)).normalized;

            // Night factor rises as the sun drops below the local horizon.
            float sunDot = Vector3.Dot(localUp, sunDir);
            return 1f - GlslSmoothStep(-0.04f, 0.025f, sunDot);
        }

        /// <summary>
        /// Runs every LateUpdate while the overhaul is on. With it off, every hook is restored;
        /// with it on, each role is driven by the local night factor at its own renderer position.
        /// </summary>
        private void ApplyKSCOverrides()
        {
            bool shouldOverride = _controller != null && _controller.OverhaulKSCLights;
            bool replaceFlares = _controller != null && _controller.ReplaceKSCBeaconFlares;
            Color beaconCol = _controller.KSCBeaconColor;

            Texture2D clearTex = EnsureClearTexture();

            foreach (KeyValuePair<int, KSCLightHook> kv in _kscHooks)
            {
                KSCLightHook h = kv.Value;
                if (h.Renderer == null) continue;

                if (!shouldOverride)
                {
                    RestoreKSCHook(h);
                }
                else
                {
                    // RunwayEndFlare in replace mode: disable the renderer completely.
                    if (h.Role == KSCLightRole.RunwayEndFlare)
                    {
                        bool shouldEnable = !replaceFlares && h.OrigRendererEnabled;
                        if (h.Renderer.enabled != shouldEnable)
                            h.Renderer.enabled = shouldEnable;
                    }
                    else
                    {
                        float nightFac = ComputeLocalNightFactor(h.Renderer.transform.position);
                        bool hasNight = nightFac > 0.005f;

                        if (h.Role == KSCLightRole.KSCBeaconFlare)
                        {
                            if (replaceFlares)
                            {
                                // The original sprite stays hidden in replace mode; the bulb shows
                                // only at night and while the renderer's object is active in the
                                // hierarchy.
                                if (h.Renderer.enabled) h.Renderer.enabled = false;
                                if (h.ReplacementBulb != null && h.ReplacementMat != null)
                                {
                                    bool showGlow = hasNight && h.Renderer.gameObject.activeInHierarchy;
                                    if (h.ReplacementBulb.activeSelf != showGlow)
                                    {
                                        h.ReplacementBulb.SetActive(showGlow);
                                        // Re-apply world scale whenever the bulb is activated so it inherits
                                        // the correct diameter even if the parent scale changed since creation.
                                        if (showGlow) ApplyWorldDiameterScale(h.ReplacementBulb.transform, h.Renderer.transform, 0.55f);
                                    }
                                    if (showGlow)
                                    {
                                        // Example: KSCBeaconHDRScale 8 and night factor 0.5 give
                                        // four times the beacon color, with alpha 1.
                                        float inten = _controller.KSCBeaconHDRScale * nightFac;
                                        Color hdrCol = new Color(beaconCol.r * inten, beaconCol.g * inten, beaconCol.b * inten, 1f);
                                        SetBulbColor(h.ReplacementMat, hdrCol);
                                    }
                                }
                            }
                            else
                            {
                                // Outside replace mode the beacon goes back to its original
                                // renderer state and materials, with the bulb hidden.
                                if (h.Renderer.enabled != h.OrigRendererEnabled) h.Renderer.enabled = h.OrigRendererEnabled;
                                if (h.ReplacementBulb != null && h.ReplacementBulb.activeSelf) h.ReplacementBulb.SetActive(false);
                                if (h.OrigSharedMats != null) h.Renderer.sharedMaterials = h.OrigSharedMats;
                            }
                        }
                        else if (h.Role == KSCLightRole.RunwayEdge)
                        {
                            // In replace mode, edge lights with an emissive slot are driven through that slot.
                            bool isEmissiveDrivenEdge = replaceFlares && h.HasEmissiveSlot;

                            if (!hasNight && !isEmissiveDrivenEdge)
                            {
                                EnsureOrigMaterialsAssigned(h);
                            }
                            else
                            {
                                EnsureClonedMaterialsAssigned(h);
                                if (isEmissiveDrivenEdge)
                                {
                                    // Drive _EmissiveColor via color × HDR scale.
                                    // Mask sprite shader to zero so the texture glow is not double-drawn.
                                    float currentEdgeHdrScale = hasNight ? (_controller.RunwayEdgeBrightness * 2.5f * nightFac) : 0f;
                                    Color emColor = hasNight ? new Color(1f * currentEdgeHdrScale, 0.96f * currentEdgeHdrScale, 0.88f * currentEdgeHdrScale, 1f) : Color.black;
                                    for (int m = 0; m < h.ClonedMats.Length; m++)
                                    {
                                        Material cm = h.ClonedMats[m];
                                        if (cm == null) continue;
                                        if (h.MatIsSprite[m])
                                        {
                                            SafeSetMainTexture(cm, clearTex);
                                            SetSpriteOrEmissiveColor(cm, true, Color.clear);
                                        }
                                        else if (h.MatIsEmissive[m])
                                        {
                                            SetSpriteOrEmissiveColor(cm, false, emColor);
                                        }
                                    }
                                    // Writes both colors into the renderer's property block as
                                    // well, when it has one, so the block does not hold older
                                    // values.
                                    SyncDualMaterialPropertyBlock(h.Renderer, Color.clear, emColor);
                                }
                                else
                                {
                                    // Example: brightness 1 at full night gives a sprite tint of
                                    // (1, 0.96, 0.88, 0.5) and an emissive color of (1, 0.96,
                                    // 0.88, 1).
                                    float currentEdgeHdrScale = _controller.RunwayEdgeBrightness * nightFac;
                                    Color maxTintCol = new Color(1f * currentEdgeHdrScale, 0.96f * currentEdgeHdrScale, 0.88f * currentEdgeHdrScale, 0.5f);
                                    Color strongEmCol = new Color(1f * currentEdgeHdrScale, 0.96f * currentEdgeHdrScale, 0.88f * currentEdgeHdrScale, 1f);
                                    for (int m = 0; m < h.ClonedMats.Length; m++)
                                    {
                                        Material cm = h.ClonedMats[m];
                                        if (cm == null) continue;
                                        if (h.MatIsSprite[m])
                                        {
                                            if (h.OrigTextures[m] != null)
                                            {
                                                Texture2D sharpTex = GetOrBuildSharpenedAtlas(h.OrigTextures[m]);
                                                if (sharpTex != null) SafeSetMainTexture(cm, sharpTex);
                                            }
                                            SetSpriteOrEmissiveColor(cm, true, maxTintCol);
                                        }
                                        else if (h.MatIsEmissive[m])
                                        {
                                            SetSpriteOrEmissiveColor(cm, false, strongEmCol);
                                        }
                                    }
                                    SyncDualMaterialPropertyBlock(h.Renderer, maxTintCol, strongEmCol);
                                }
                            }
                        }
                        else if (!hasNight)
                        {
                            EnsureOrigMaterialsAssigned(h);
                        }
                        else
                        {
                            EnsureClonedMaterialsAssigned(h);
                            if (h.Role == KSCLightRole.RunwayEnd)
                            {
                                // Runway end lights: only emissive slots are driven.
                                float currentEndHdrScale = _controller.RunwayEndBrightness * 2.0f * nightFac;
                                Color maxEmCol = new Color(1f * currentEndHdrScale, 0.96f * currentEndHdrScale, 0.86f * currentEndHdrScale, 1f);
                                for (int m = 0; m < h.ClonedMats.Length; m++)
                                {
                                    Material cm = h.ClonedMats[m];
                                    if (cm == null) continue;
                                    if (h.MatIsEmissive[m])
                                    {
                                        SetSpriteOrEmissiveColor(cm, false, maxEmCol);
                                    }
                                }
                                SyncMaterialPropertyBlock(h.Renderer, maxEmCol, false);
                            }
                            else
                            {
                                // Building beacons use the beacon color and beacon scale; windows
                                // keep their own color and use the window scale.
                                float hdrScale = (h.Role == KSCLightRole.BuildingBeacon) ? _controller.KSCBeaconHDRScale : _controller.KSCWindowEmissiveScale;
                                for (int m = 0; m < h.ClonedMats.Length; m++)
                                {
                                    Material cm = h.ClonedMats[m];
                                    if (cm == null) continue;
                                    if (h.MatIsSprite[m] || h.MatIsEmissive[m])
                                    {
                                        Color targetCol = h.OrigColors[m];
                                        if (h.Role == KSCLightRole.BuildingBeacon) targetCol = beaconCol;
                                        else if (targetCol.maxColorComponent < 0.02f) targetCol = new Color(1f, 0.9f, 0.72f, 1f);

                                        // Additive particle sprites get a scaled alpha instead of their original alpha.
                                        float alpha = h.IsParticlesAdditive ? Mathf.Clamp01(hdrScale * 0.5f * nightFac) : targetCol.a;
                                        Color finalCol = new Color(targetCol.r * hdrScale * nightFac, targetCol.g * hdrScale * nightFac, targetCol.b * hdrScale * nightFac, alpha);
                                        SetSpriteOrEmissiveColor(cm, h.MatIsSprite[m], finalCol);
                                        // Only slot 0 updates the property block, and only when
                                        // slot 0 is itself a sprite or emissive slot.
                                        if (m == 0) SyncMaterialPropertyBlock(h.Renderer, finalCol, h.MatIsSprite[m]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the first property present, in the order _EmissiveColor, _TintColor, _Color.
        /// </summary>
        private static void SetBulbColor(Material mat, Color hdrCol)
        {
            if (mat == null) return;
            if (mat.HasProperty("_EmissiveColor"))   { mat.SetColor("_EmissiveColor", hdrCol); return; }
            if (mat.HasProperty("_TintColor"))       { mat.SetColor("_TintColor",     hdrCol); return; }
            if (mat.HasProperty("_Color"))           { mat.SetColor("_Color",         hdrCol); }
        }

        /// <summary>
        /// Idempotent: only assigns sharedMaterials when they aren't already the clones.
        /// </summary>
        private static void EnsureClonedMaterialsAssigned(KSCLightHook h)
        {
            if (h.Renderer == null || h.ClonedMats == null || h.ClonedMats.Length == 0) return;
            Material[] current = h.Renderer.sharedMaterials;
            if (current == null || current.Length != h.ClonedMats.Length || current[0] != h.ClonedMats[0])
            {
                h.Renderer.sharedMaterials = h.ClonedMats;
            }
        }

        private static void EnsureOrigMaterialsAssigned(KSCLightHook h)
        {
            if (h.Renderer == null || h.OrigSharedMats == null || h.OrigSharedMats.Length == 0) return;
            Material[] current = h.Renderer.sharedMaterials;
            if (current == null || current.Length != h.OrigSharedMats.Length || current[0] != h.OrigSharedMats[0])
            {
                h.Renderer.sharedMaterials = h.OrigSharedMats;
            }
        }

        /// <summary>
        /// Syncs the current cloned material color to the Renderer's property block, if it has one.
        /// The shared scratch instance avoids a per-frame MaterialPropertyBlock allocation.
        /// </summary>
        private void SyncMaterialPropertyBlock(Renderer ren, Color col, bool isSpriteShader)
        {
            if (ren == null || !ren.HasPropertyBlock()) return;
            ren.GetPropertyBlock(_sharedMPB);
            if (!isSpriteShader)
            {
                _sharedMPB.SetColor("_EmissiveColor", col);
            }
            else
            {
                _sharedMPB.SetColor("_TintColor", col);
            }
            ren.SetPropertyBlock(_sharedMPB);
        }

        private void SyncDualMaterialPropertyBlock(Renderer ren, Color tintCol, Color emissiveCol)
        {
            if (ren == null || !ren.HasPropertyBlock()) return;
            ren.GetPropertyBlock(_sharedMPB);
            _sharedMPB.SetColor("_TintColor",     tintCol);
            _sharedMPB.SetColor("_EmissiveColor", emissiveCol);
            ren.SetPropertyBlock(_sharedMPB);
        }

        /// <summary>
        /// Example: an emissive slot with _EmissiveColor gets only that. A sprite with _TintColor
        /// and _Color gets both. A non-sprite without _EmissiveColor but with _TintColor gets the
        /// tint and not _Color.
        /// </summary>
        private static void SetSpriteOrEmissiveColor(Material cm, bool isSpriteShader, Color target)
        {
            if (cm == null) return;
            // Emissive shaders: drive _EmissiveColor only — never touch _TintColor.
            if (!isSpriteShader && cm.HasProperty("_EmissiveColor"))
            {
                cm.SetColor("_EmissiveColor", target);
                return;
            }
            // Sprite, or fallback for other shaders.
            bool wrote = false;
            if (cm.HasProperty("_TintColor"))    { cm.SetColor("_TintColor",    target); wrote = true; }
            if (cm.HasProperty("_EmissiveColor")){ cm.SetColor("_EmissiveColor", target); wrote = true; }
            if (cm.HasProperty("_Color") && (!wrote || isSpriteShader)) cm.SetColor("_Color", target);
        }

        /// <summary>
        /// Also resets the clones' main textures to the originals, so a later override starts from
        /// them; the enabled state is written even when unchanged.
        /// </summary>
        private static void RestoreKSCHook(KSCLightHook h)
        {
            if (h.Renderer == null) return;
            h.Renderer.enabled = h.OrigRendererEnabled;
            if (h.ReplacementBulb != null && h.ReplacementBulb.activeSelf) h.ReplacementBulb.SetActive(false);
            if (h.ClonedMats != null && h.OrigTextures != null)
                for (int i = 0; i < h.ClonedMats.Length; i++)
                    if (h.ClonedMats[i] != null && h.OrigTextures[i] != null)
                        SafeSetMainTexture(h.ClonedMats[i], h.OrigTextures[i]);
            if (h.OrigSharedMats != null) h.Renderer.sharedMaterials = h.OrigSharedMats;
        }

        /// <summary>
        /// Destroys what the hook made: the replacement bulb, its material and the cloned
        /// materials.
        /// </summary>
        private static void DestroyKSCHookObjects(KSCLightHook h)
        {
            if (h.ReplacementBulb != null) Destroy(h.ReplacementBulb);
            if (h.ReplacementMat  != null) Destroy(h.ReplacementMat);
            if (h.ClonedMats      != null)
                for (int i = 0; i < h.ClonedMats.Length; i++)
                    if (h.ClonedMats[i] != null) Destroy(h.ClonedMats[i]);
        }

        /// <summary>
        /// Example: 3 edge lights, 2 beacon flares, 1 building beacon and 4 windows give runway 3,
        /// buildings 5 and beacons 3, since a building beacon counts in two totals.
        /// </summary>
        private void RecountHooks()
        {
            int run = 0, bld = 0, bcn = 0;
            foreach (KeyValuePair<int, KSCLightHook> kv in _kscHooks)
            {
                switch (kv.Value.Role)
                {
                    case KSCLightRole.RunwayEdge:      run++;                  break;
                    case KSCLightRole.RunwayEnd:       run++;                  break;
                    case KSCLightRole.RunwayEndFlare:  run++;                  break;
                    case KSCLightRole.KSCBeaconFlare:  bcn++;                 break;
                    default:   // BuildingBeacon + BuildingWindow
                        bld++;
                        if (kv.Value.Role == KSCLightRole.BuildingBeacon) bcn++;
                        break;
                }
            }
            HookedRunwayCount   = run;
            HookedBuildingCount = bld;
            HookedBeaconCount   = bcn;
        }

        /// <summary>
        /// AdditiveCapture repeats the HDR condition from ApplyScattererOverrides, combined with
        /// the override toggle; altitude reads -1 when there is no active vessel.
        /// </summary>
        public void LogDiagnostics()
        {
            float vesselNight = FlightGlobals.ActiveVessel != null
                ? ComputeLocalNightFactor(FlightGlobals.ActiveVessel.transform.position) : 0f;
            float kscNight    = SpaceCenter.Instance != null
                ? ComputeLocalNightFactor(SpaceCenter.Instance.transform.position) : 0f;
            string bodyName   = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody.name : "none";
            double altASL     = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.altitude : -1.0;
            bool additive = _controller != null && _controller.HasTUFX && _controller.IsActiveCameraHDR && _controller.OverrideScattererSunflare;

            Debug.Log("[ProceduralLensFlares] === v" + ProceduralLensFlareController.ModVersion + " World Hook Summary ===");
            Debug.Log(string.Format("[ProceduralLensFlares] Scene={0} | Body={1} | AltASL={2:F0}m | VesselNight={3:F2} | KSCNight={4:F2}",
                HighLogic.LoadedScene, bodyName, altASL, vesselNight, kscNight));
            Debug.Log(string.Format("[ProceduralLensFlares] SunHooks={0} (AdditiveCapture={1}) | ScaledSunRens={2} | Runway={3} | Buildings={4} | Beacons={5}",
                _sunHooks.Count, additive, _scaledSunHooks.Count, HookedRunwayCount, HookedBuildingCount, HookedBeaconCount));
        }

        /// <summary>
        /// Guarded because reading mainTexture from a material without _MainTex makes Unity log an
        /// error.
        /// </summary>
        private static Texture SafeGetMainTexture(Material m)
        {
            if (m != null && m.HasProperty("_MainTex")) return m.mainTexture;
            return null;
        }

        private static void SafeSetMainTexture(Material m, Texture tex)
        {
            // Skips the assignment when the texture is already set.
            if (m != null && m.HasProperty("_MainTex") && m.mainTexture != tex) m.mainTexture = tex;
        }

        /// <summary>
        /// Tests tr itself and then every ancestor up to the root; callers pass the renderer's
        /// parent, so the renderer's own name is not checked.
        /// </summary>
        private static bool IsUnderHierarchy(Transform tr, string token)
        {
            while (tr != null)
            {
                if (!string.IsNullOrEmpty(tr.name) && tr.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                tr = tr.parent;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive OR of substring checks; IndexOf(OrdinalIgnoreCase)
        /// avoids per-call String.ToLower allocations.
        /// </summary>
        private static bool ContainsAny(string text, params string[] tokens)
        {
            // An empty or null text never matches, whatever the tokens.
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < tokens.Length; i++)
            {
                if (text.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: a sprite slot with both _TintColor and _EmissiveColor gives _TintColor; the
        /// same material as a non-sprite gives _EmissiveColor.
        /// </summary>
        private static string PickColorProperty(Material m, bool preferTint)
        {
            if (m == null) return null;
            if (!preferTint && m.HasProperty("_EmissiveColor"))
                return "_EmissiveColor";
            if (m.HasProperty("_TintColor")) return "_TintColor";
            if (m.HasProperty("_EmissiveColor")) return "_EmissiveColor";
            if (m.HasProperty("_Color")) return "_Color";
            return null;
        }

        private static Color ReadMatColor(Material m, string prop)
        {
            if (m != null && !string.IsNullOrEmpty(prop) && m.HasProperty(prop)) return m.GetColor(prop);
            // White is the default, which ApplyKSCOverrides keeps for windows because it is not
            // near-black.
            return Color.white;
        }

        /// <summary>
        /// Unsubscribes first, then restores sun materials and scaled-sun renderers, restores and
        /// destroys site-light objects, and destroys the atlases and both baked textures; the
        /// static clear texture and fallback quad are kept.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onFlightReady.Remove(OnFlightSceneEvent);
            GameEvents.onVesselChange.Remove(OnVesselChanged);

            foreach (KeyValuePair<int, ScattererMatHook> kv in _sunHooks) RestoreScattererHook(kv.Value);
            _sunHooks.Clear();

            foreach (KeyValuePair<int, ScaledSunRendererHook> kv in _scaledSunHooks)
            {
                ScaledSunRendererHook h = kv.Value;
                if (h.Renderer != null)
                {
                    h.Renderer.enabled = h.OrigEnabled;
                }
            }
            _scaledSunHooks.Clear();

            foreach (KeyValuePair<int, KSCLightHook> kv in _kscHooks)
            {
                KSCLightHook h = kv.Value;
                RestoreKSCHook(h);
                DestroyKSCHookObjects(h);
            }
            _kscHooks.Clear();

            foreach (KeyValuePair<int, SharpenedAtlasEntry> kv in _sharpenedAtlases)
            {
                if (kv.Value.OutputTex != null) Destroy(kv.Value.OutputTex);
            }
            _sharpenedAtlases.Clear();

            if (_sunCoreTex   != null) Destroy(_sunCoreTex);
            if (_sunSpikesTex != null) Destroy(_sunSpikesTex);
        }
    }
}
