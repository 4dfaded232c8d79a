/*
 * Runs a per-scene controller for a procedural lens flare effect in the flight and
 * tracking-station scenes. It owns every tunable setting, saves them to a Settings.cfg beside the
 * assembly, and shows them in an IMGUI window opened from a toolbar button or Alt+F8. Start resets
 * to defaults, overlays the saved values, adds the world and vessel polisher components and loads
 * the shader from an asset bundle. From then on each frame puts a LensFlareCommandHook on
 * whichever camera is in use and marks only that hook active. The hooks and polishers get this
 * controller in Initialize, and edits to world or vessel settings are followed by MarkDirty calls
 * on the polishers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralLensFlares
{
    /// <summary>
    /// EveryScene with false makes the game create a new instance on every scene load. Awake then
    /// removes the instances that are not in flight or the tracking station.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class ProceduralLensFlareController : MonoBehaviour
    {
        /// <summary>
        /// Static, so after one scene's instance has loaded the shader, later instances reuse it.
        /// EnsureShaderLoaded then returns early without opening the bundle again.
        /// </summary>
        private static Shader _cachedShader;

        /// <summary>
        /// Computed once when the type is first used. It appears in the window title and in the
        /// shader-load log line.
        /// </summary>
        public static readonly string ModVersion = GetAssemblyVersionString();

        private static string GetAssemblyVersionString()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v != null
                ? string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build)
                : "1.0.0";
        }

        // ------------------------------------------------------------------
        // SETTINGS
        // ------------------------------------------------------------------
        public bool EffectEnabled = true;
        /// <summary>
        /// Index 0..2 from the Debug tab grid; value 2 also shows the HDR map colour legend.
        /// SaveSettings does not write it, so each scene starts at 0 through ResetToDefaults.
        /// </summary>
        public int DebugMode = 0;
        /// <summary>
        /// Index 0..2 that GetTargetCameraEvent turns into a command buffer event. LoadSettings
        /// clamps a saved value into this range, and the Debug tab grid can only produce 0, 1 or 2.
        /// </summary>
        public int InjectionStage = 0;
        /// <summary>
        /// These initializers repeat the values ResetToDefaults assigns, and Start calls
        /// ResetToDefaults anyway. A default changed in only one of the two places makes a fresh
        /// field differ from a reset field.
        /// </summary>
        public float Threshold = 3.0f;
        public float SoftKnee = 0.5f;
        public float MaxLuminance = 50.0f;
        public float AutoAdaptStrength = 0.85f;
        public float AdaptResponse = 0.55f;
        public float AdaptSpeedUp = 2.5f;
        public float AdaptSpeedDown = 1.2f;
        public float MinAutoThreshold = 1.05f;
        public float MaxAutoThreshold = 6.5f;
        public float ReferenceLuminance = 0.45f;
        public float SpaceCoverageFloor = 0.03f;

        /// <summary>
        /// Edited by the slider labelled Streak Length, range 0.85 to 0.992. It is saved with six
        /// significant digits, so 0.972 round-trips exactly as text.
        /// </summary>
        public float StreakDecay = 0.972f;
        public float StreakSpread = 1.0f;
        public float StreakChromatic = 0.45f;
        public float StreakIntensity = 1.75f;
        public float StreakAngle = 0.0f;
        /// <summary>
        /// Tint colours are stored and saved as RGB only. Every load and every slider edit rebuilds
        /// them with alpha 1.
        /// </summary>
        public Color StreakTint = new Color(0.84f, 0.93f, 1.0f, 1.0f);

        /// <summary>
        /// Only a label for the last preset applied. The ghost fields below can be edited on their
        /// own afterwards, and LoadSettings restores this label without applying the preset again.
        /// </summary>
        public GhostPreset ActiveGhostPreset = GhostPreset.OctagonalCinema;
        public float GhostIntensity = 1.15f;
        public float GhostDispersal = 0.42f;
        public float ChromaticDistortion = 0.008f;
        public float GhostThresholdBoost = 0.0f;
        public float GhostSize = 0.056f;
        public float GhostAspect = 1.0f;
        /// <summary>
        /// The Ghosts tab offers only 0, 5, 6, 7 and 8. While that tab is drawn, any other count
        /// becomes 0: it maps to grid index 0 (Circle), and the selection is written back every
        /// frame.
        /// </summary>
        public int GhostBlades = 8;
        public float GhostRing = 0.18f;
        public float GhostCrispness = 0.9f;
        public float HaloIntensity = 0.55f;
        public float HaloRadius = 0.4f;

        // Sun refinement state
        public bool OverrideScattererSunflare = true;
        /// <summary>
        /// Changes to this flag and to OverrideScattererSunflare in the World tab set the scatter
        /// change flag and trigger a MarkDirty call.
        /// </summary>
        public bool SuppressScattererGhosts = true;
        /// <summary>
        /// Must be one of ValidSunSpikeCounts. LoadSettings runs the saved value through
        /// SanitizeSunSpikeCount, and the World tab picks the value from the same array.
        /// </summary>
        public int SunSpikeCount = 6;
        public float SunCoreHDRGain = 3.0f;
        public float SunDiscSize = 0.2f;
        public float SunHaloIntensity = 0.1f;
        public float SunSpikeIntensity = 2.0f;
        public float SunSpikeLength = 0.45f;
        public float SunSpikeSharpness = 0.2f;
        public float SunSecondarySpikes = 0.18f;
        public float SunSpikeAngle = 0.0f;
        public Color SunTint = new Color(1.0f, 0.94f, 0.84f, 1.0f);

        // Launch Site overhaul
        public bool OverhaulKSCLights = true;
        /// <summary>
        /// Also decides whether the World tab shows the sprite tightness slider, and how it labels
        /// the RunwayEdgeBrightness slider.
        /// </summary>
        public bool ReplaceKSCBeaconFlares = true;
        public float RunwayEdgeBrightness = 1.5f;
        public float RunwayPinpointTightness = 2.0f;
        public float RunwayEndBrightness = 5.5f;
        public float KSCWindowEmissiveScale = 0.75f;
        public float KSCBeaconHDRScale = 20f;
        public Color KSCBeaconColor = new Color(1.0f, 0.43f, 0.39f, 1f);

        // Vessel light parts & gear overhaul
        public bool OverhaulVesselLights = true;
        public bool StripWaterfallLightFlares = true;
        public bool StripStockPartLightFlares = true;
        /// <summary>
        /// This boost and EVAHelmetHDRBoost are clamped to 0.5..25 on load, the same range as their
        /// sliders.
        /// </summary>
        public float PartLightHDRBoost = 6.0f;

        // EVA helmet light overhaul
        public bool BoostEVAHelmetLights = true;
        public float EVAHelmetHDRBoost = 8.0f;

        // Master flare gain
        public float MasterIntensity = 1.0f;

        /// <summary>
        /// Only x and y persist. OnGUI sets the width to 445 and the height per tab on every frame,
        /// so the 450 here is replaced before the first draw.
        /// </summary>
        private Rect _windowRect = new Rect(40, 70, 445, 450);
        private bool _showGui = false;
        /// <summary>
        /// Index into the six-button tab grid. OnGUI also uses it to choose the window height.
        /// </summary>
        private int _activeTab = 0;
        private Vector2 _worldScrollPos = Vector2.zero;
        /// <summary>
        /// Shown until _statusClearTime, measured on the unscaled clock, so the message also
        /// expires while the game is paused.
        /// </summary>
        private string _statusMessage = "";
        private float _statusClearTime = 0f;

        /// <summary>
        /// Set once in Start. When it is false, Start logs a warning and the window shows an
        /// inactive notice, but setup continues.
        /// </summary>
        public bool HasTUFX { get; private set; }

        /// <summary>
        /// Both hooks are created lazily and kept for the scene. _activeHook points at the one that
        /// matches the current camera mode, and it is null until that camera exists.
        /// </summary>
        private LensFlareCommandHook _flightHook;
        private LensFlareCommandHook _mapHook;
        private LensFlareCommandHook _activeHook;

        private WorldLightingPolisher _worldPolisher;
        /// <summary>
        /// Public read-only access to the world polisher created in Start.
        /// </summary>
        public WorldLightingPolisher WorldPolisher { get { return _worldPolisher; } }

        /// <summary>
        /// Created only in the flight scene, so it stays null in the tracking station. Every use
        /// below checks for null.
        /// </summary>
        private VesselLightingPolisher _vesselPolisher;

        /// <summary>
        /// The icon is built when the button is created and destroyed in OnDestroy.
        /// </summary>
        private ApplicationLauncherButton _appButton;
        private Texture2D _appIcon;

        /// <summary>
        /// False when no hook is active yet, as well as when the active hook reports HDR off.
        /// </summary>
        public bool IsActiveCameraHDR
        {
            get { return _activeHook != null && _activeHook.CameraAllowHDR; }
        }

        /// <summary>
        /// Parallel arrays: SunSpikeLabels[i] names ValidSunSpikeCounts[i], and the World tab grid
        /// uses that index to pick the count. Both must keep the same length and order.
        /// </summary>
        private static readonly int[] ValidSunSpikeCounts = { 0, 2, 4, 5, 6, 8, 10, 12 };
        private static readonly string[] SunSpikeLabels = { "Off", "2-Pt", "4-Pt", "5-Pt", "6-Pt", "8-Pt", "10-Pt", "12-Pt" };

        /// <summary>
        /// Returns the count if it is a supported sun spike count, otherwise 6.
        /// </summary>
        public static int SanitizeSunSpikeCount(int count)
        {
            // Linear search of the eight allowed counts. For example, 7 returns 6, and 0 returns 0
            // because "Off" is a listed value.
            for (int i = 0; i < ValidSunSpikeCounts.Length; i++)
            {
                if (ValidSunSpikeCounts[i] == count) return count;
            }
            return 6;
        }

        /// <summary>
        /// Recomputed on every access from the executing assembly's location, so the file lives in
        /// the same folder as the DLL.
        /// </summary>
        private string SettingsFilePath
        {
            get
            {
                string asmPath = Assembly.GetExecutingAssembly().Location;
                string dllDir = Path.GetDirectoryName(asmPath);
                return Path.Combine(dllDir, "Settings.cfg");
            }
        }

        /// <summary>
        /// Stages 1 and 2 force one event for both cameras. Stage 0 chooses per camera: the
        /// planetarium camera gets BeforeImageEffects and the flight camera gets
        /// AfterHaloAndLensFlares. Any value other than 1 or 2 takes the stage 0 branch.
        /// </summary>
        public CameraEvent GetTargetCameraEvent(bool isPlanetariumCam)
        {
            switch (InjectionStage)
            {
                case 1: return CameraEvent.BeforeImageEffects;
                case 2: return CameraEvent.AfterImageEffects;
                default:
                    return isPlanetariumCam
                        ? CameraEvent.BeforeImageEffects
                        : CameraEvent.AfterHaloAndLensFlares;
            }
        }

        /// <summary>
        /// True in the tracking station, and in flight whenever map view is open.
        /// SyncActiveCameraHook checks it every frame to decide which hook is active.
        /// </summary>
        public bool IsUsingPlanetariumCamera
        {
            get { return HighLogic.LoadedScene == GameScenes.TRACKSTATION || MapView.MapIsEnabled; }
        }

        /// <summary>
        /// Destroys only this component, not its GameObject, in every scene other than flight and
        /// the tracking station.
        /// </summary>
        void Awake()
        {
            if (HighLogic.LoadedScene != GameScenes.FLIGHT &&
                HighLogic.LoadedScene != GameScenes.TRACKSTATION)
            {
                Destroy(this);
                return;
            }
        }

        /// <summary>
        /// Repeats the scene test so that setup never runs in a scene that Awake rejected.
        /// </summary>
        void Start()
        {
            if (HighLogic.LoadedScene != GameScenes.FLIGHT &&
                HighLogic.LoadedScene != GameScenes.TRACKSTATION)
            {
                return;
            }

            // Defaults are applied before loading because each ReadX call falls back to the
            // field's current value, so keys missing from Settings.cfg keep their defaults. The
            // polishers do not exist yet, so the MarkDirty calls inside both methods are skipped
            // here.
            HasTUFX = DetectTUFX();
            ResetToDefaults(false);
            LoadSettings(false);

            // Subscribes for later launcher readiness, and also builds the button now if the
            // launcher is already ready. OnAppLauncherReady ignores the second call while a button
            // exists.
            GameEvents.onGUIApplicationLauncherReady.Add(OnAppLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(OnAppLauncherDestroyed);
            if (ApplicationLauncher.Ready)
                OnAppLauncherReady();

            if (!HasTUFX)
            {
                Debug.LogWarning("[ProceduralLensFlares] TUFX was not detected. TUFX with HDR enabled is required.");
            }

            // The world polisher is added in both scenes, and the vessel polisher only in flight.
            // Each receives this controller through Initialize.
            _worldPolisher = gameObject.AddComponent<WorldLightingPolisher>();
            _worldPolisher.Initialize(this);

            if (HighLogic.LoadedScene == GameScenes.FLIGHT)
            {
                _vesselPolisher = gameObject.AddComponent<VesselLightingPolisher>();
                _vesselPolisher.Initialize(this);
            }

            // Runs after the polishers are added, so they stay attached even if the shader fails.
            // Disabling this component stops Update and OnGUI, so no camera hook is attached and
            // the hotkey and window stop working.
            if (!EnsureShaderLoaded())
            {
                enabled = false;
                return;
            }

            // Attaches the hook for the current camera now, rather than waiting for the first
            // Update.
            SyncActiveCameraHook();
        }

        void Update()
        {
            // Runs every frame so that a switch between flight and map view, or a camera that
            // appears late, is picked up on the next frame.
            SyncActiveCameraHook();

            // Only the left Alt key counts. The window toggles on the frame F8 goes down while Alt
            // is held.
            if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.F8))
            {
                SetGuiVisible(!_showGui);
            }
        }

        private void SyncActiveCameraHook()
        {
            // Flight mode: attach a hook the first time the main flight camera exists, then mark
            // it active and the map hook inactive. _activeHook stays null until the flight camera
            // is ready.
            if (!IsUsingPlanetariumCamera)
            {
                if (_flightHook == null &&
                    FlightCamera.fetch != null &&
                    FlightCamera.fetch.mainCamera != null)
                {
                    Camera cam = FlightCamera.fetch.mainCamera;
                    // Reuses a hook already on the camera's GameObject before adding a new one.
                    // Initialize runs only when the cached reference is null; false marks this as
                    // the flight camera.
                    _flightHook = cam.gameObject.GetComponent<LensFlareCommandHook>()
                               ?? cam.gameObject.AddComponent<LensFlareCommandHook>();
                    _flightHook.Initialize(this, _cachedShader, false);
                }

                // Only the hook for the current mode is flagged active. The other one is kept,
                // with its state, for when the mode switches back.
                if (_flightHook != null) _flightHook.IsCameraActive = true;
                if (_mapHook != null) _mapHook.IsCameraActive = false;
                _activeHook = _flightHook;
            }
            else
            {
                // Map and tracking-station mode mirrors the flight branch. If no planetarium
                // camera is found, _mapHook stays null and the lookup is tried again next frame.
                if (_mapHook == null)
                {
                    Camera planetCam = GetPlanetariumCamera();
                    if (planetCam != null)
                    {
                        // Initialize gets true here, so GetTargetCameraEvent treats this hook as
                        // the planetarium camera at stage 0.
                        _mapHook = planetCam.gameObject.GetComponent<LensFlareCommandHook>()
                                ?? planetCam.gameObject.AddComponent<LensFlareCommandHook>();
                        _mapHook.Initialize(this, _cachedShader, true);
                    }
                }

                if (_mapHook != null) _mapHook.IsCameraActive = true;
                if (_flightHook != null) _flightHook.IsCameraActive = false;
                _activeHook = _mapHook;
            }
        }

        /// <summary>
        /// Prefers PlanetariumCamera.Camera and falls back to the scaled-space camera. Returns null
        /// when neither is available.
        /// </summary>
        private static Camera GetPlanetariumCamera()
        {
            if (PlanetariumCamera.Camera != null)
                return PlanetariumCamera.Camera;
            if (ScaledCamera.Instance != null && ScaledCamera.Instance.cam != null)
                return ScaledCamera.Instance.cam;
            return null;
        }

        /// <summary>
        /// Scans the loaded assemblies for one named TUFX, ignoring case. A null list or null
        /// entries count as not found.
        /// </summary>
        private static bool DetectTUFX()
        {
            if (AssemblyLoader.loadedAssemblies == null) return false;
            for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
            {
                AssemblyLoader.LoadedAssembly asm = AssemblyLoader.loadedAssemblies[i];
                if (asm != null && asm.name != null &&
                    asm.name.Equals("TUFX", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // TOOLBAR BUTTON AND WINDOW
        // ------------------------------------------------------------------
        private void SetGuiVisible(bool visible)
        {
            // Keeps the toolbar button's pressed state matched to the window. SetTrue and SetFalse
            // get false so they do not call OnToolbarTrue or OnToolbarFalse back.
            _showGui = visible;
            if (_appButton != null)
            {
                if (_showGui)
                    _appButton.SetTrue(false);
                else
                    _appButton.SetFalse(false);
            }
        }

        private void OnAppLauncherReady()
        {
            // Stops a second button from being added: Start can call this method directly, and the
            // launcher-ready event can fire as well.
            if (_appButton != null || ApplicationLauncher.Instance == null)
                return;

            // A new icon texture is built each time a button is created.
            _appIcon = CreateProceduralToolbarIcon();

            // The button appears in flight, map view and the tracking station. The four nulls
            // leave out the hover and enable/disable callbacks.
            _appButton = ApplicationLauncher.Instance.AddModApplication(
                OnToolbarTrue,
                OnToolbarFalse,
                null,
                null,
                null,
                null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW | ApplicationLauncher.AppScenes.TRACKSTATION,
                _appIcon);

            // If the window was already open, for instance through Alt+F8 before the launcher was
            // ready, the new button starts pressed.
            if (_showGui && _appButton != null)
                _appButton.SetTrue(false);
        }

        /// <summary>
        /// Clearing the button reference lets the next ready event build a new one.
        /// </summary>
        private void OnAppLauncherDestroyed()
        {
            RemoveToolbarButton();
        }

        /// <summary>
        /// The button has already changed its own state, so these callbacks only set the flag.
        /// </summary>
        private void OnToolbarTrue() { _showGui = true; }
        private void OnToolbarFalse() { _showGui = false; }

        private void RemoveToolbarButton()
        {
            // Removes the button only when both the button and the launcher exist. Setting the
            // field to null lets OnAppLauncherReady add a button again.
            if (_appButton != null && ApplicationLauncher.Instance != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(_appButton);
                _appButton = null;
            }
        }

        /// <summary>
        /// Builds the 38x38 icon by summing analytic shapes: a Gaussian core, a horizontal band, a
        /// thin ring near radius 0.68 and a small disc offset from the centre. Clamp wrapping stops
        /// edge pixels from bleeding across when the icon is scaled.
        /// </summary>
        private static Texture2D CreateProceduralToolbarIcon()
        {
            const int size = 38;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            // mid is 18.5, so nx = (x - 18.5) / 18.5: x = 0 gives -1 and x = 37 gives +1. No pixel
            // lands exactly on 0.
            float mid = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - mid) / mid;
                    float ny = (y - mid) / mid;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    // vBand falls off fast with |ny| (rate 7.5) and slowly with |nx| (rate 1.45),
                    // which makes a wide horizontal streak. At nx = -1, ny = 0 it would be
                    // exp(-1.45), about 0.23.
                    float vBand = Mathf.Exp(-Mathf.Abs(ny) * 7.5f) * Mathf.Exp(-Mathf.Abs(nx) * 1.45f);
                    float core = Mathf.Exp(-dist * dist * 13f);
                    // ghost peaks at 0.42 where dist is 0.68. At dist 0.60 or 0.76 it drops to
                    // about 0.42 times e^-1, roughly 0.15.
                    float ghost = Mathf.Exp(-Mathf.Pow((dist - 0.68f) / 0.08f, 2f)) * 0.42f;
                    float glareX = nx - 0.36f;
                    float glareY = ny + 0.34f;
                    float glareDist = Mathf.Sqrt(glareX * glareX + glareY * glareY);
                    // iris is a linear cone of radius 0.22 centred at (0.36, -0.34). It is 0.55 at
                    // the centre and 0 beyond the radius.
                    float iris = Mathf.Clamp01(1f - glareDist / 0.22f) * 0.55f;

                    // Each channel is a weighted sum, clamped to 0..1 when written. The Color
                    // takes glow, r and b as its red, green and blue.
                    float glow = core * 1.05f + vBand * 0.32f + ghost * 0.45f + iris * 1f;
                    float r = core * 0.98f + vBand * 0.78f + ghost * 0.72f + iris * 0.62f;
                    float b = core * 0.9f + vBand * 1.15f + ghost * 1.0f + iris * 0.3f;
                    // Alpha is the largest single shape term, so pixels far from every shape end
                    // up transparent.
                    float a = Mathf.Clamp01(Mathf.Max(core, Mathf.Max(vBand * 0.95f, Mathf.Max(ghost,
                        iris))));
                    tex.SetPixel(x, y, new Color(
                        Mathf.Clamp01(glow),
                        Mathf.Clamp01(r),
                        Mathf.Clamp01(b),
                        a));
                }
            }
            // Apply uploads the SetPixel writes. Without it the texture would not show the
            // computed pixels.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Restores the same values as the field initializers and sets the ghost fields by applying
        /// the OctagonalCinema preset. Nothing is written to disk; only the Save button persists
        /// the reset.
        /// </summary>
        public void ResetToDefaults(bool showStatus)
        {
            EffectEnabled = true;
            DebugMode = 0;
            InjectionStage = 0;

            Threshold = 3.0f;
            SoftKnee = 0.5f;
            MaxLuminance = 50.0f;

            AutoAdaptStrength = 0.85f;
            AdaptResponse = 0.55f;
            AdaptSpeedUp = 2.5f;
            AdaptSpeedDown = 1.2f;
            MinAutoThreshold = 1.05f;
            MaxAutoThreshold = 6.5f;
            ReferenceLuminance = 0.45f;
            SpaceCoverageFloor = 0.03f;

            StreakDecay = 0.972f;
            StreakSpread = 1.0f;
            StreakChromatic = 0.45f;
            StreakIntensity = 1.75f;
            StreakAngle = 0f;
            StreakTint = new Color(0.84f, 0.93f, 1.0f, 1.0f);

            // Sun refinement defaults
            OverrideScattererSunflare = true;
            SuppressScattererGhosts = true;
            SunSpikeCount = 6;
            SunCoreHDRGain = 3.0f;
            SunDiscSize = 0.20f;
            SunHaloIntensity = 0.1f;
            SunSpikeIntensity = 2.0f;
            SunSpikeLength = 0.45f;
            SunSpikeSharpness = 0.2f;
            SunSecondarySpikes = 0.18f;
            SunSpikeAngle = 0f;
            SunTint = new Color(1.0f, 0.94f, 0.84f, 1.0f);

            OverhaulKSCLights = true;
            ReplaceKSCBeaconFlares = true;
            RunwayEdgeBrightness = 1.5f;
            RunwayPinpointTightness = 2.0f;
            RunwayEndBrightness = 5.5f;
            KSCWindowEmissiveScale = 0.75f;
            KSCBeaconHDRScale = 20f;
            KSCBeaconColor = new Color(1.0f, 0.43f, 0.39f, 1f);

            OverhaulVesselLights = true;
            StripWaterfallLightFlares = true;
            StripStockPartLightFlares = true;
            PartLightHDRBoost = 6.0f;

            BoostEVAHelmetLights = true;
            EVAHelmetHDRBoost = 8.0f;

            MasterIntensity = 1.0f;
            // The ghost defaults come from the preset rather than field by field.
            // OctagonalCinema's values equal the ghost field initializers.
            ApplyGhostPreset(GhostPreset.OctagonalCinema);

            // All four flags are true because every world setting may have changed. The polishers
            // are null during Start, so these calls only happen on later resets.
            if (_worldPolisher != null) _worldPolisher.MarkDirty(true, true, true, true);
            if (_vesselPolisher != null) _vesselPolisher.MarkDirty();

            if (showStatus) SetStatus("Reset to defaults (click Save .cfg to keep).");
        }

        /// <summary>
        /// Sets the label first, then the fields. Each named preset except Off sets all eleven
        /// ghost and halo fields. Off only zeroes GhostIntensity and HaloIntensity and leaves the
        /// shape fields as they were.
        /// </summary>
        public void ApplyGhostPreset(GhostPreset preset)
        {
            ActiveGhostPreset = preset;
            switch (preset)
            {
                // Choosing another preset later restores the intensities, because every other case
                // sets them again.
                case GhostPreset.Off:
                    GhostIntensity = 0f;
                    HaloIntensity = 0f;
                    break;
                // Of the five shaping presets, this is the only one that sets a non-zero
                // GhostThresholdBoost (0.35). It also turns the halo off with HaloIntensity 0.
                case GhostPreset.CleanGlass:
                    GhostBlades = 0;
                    GhostIntensity = 0.48f;
                    GhostThresholdBoost = 0.35f;
                    GhostSize = 0.028f;
                    GhostAspect = 1.20f;
                    GhostCrispness = 0.45f;
                    GhostRing = 0.20f;
                    GhostDispersal = 0.34f;
                    ChromaticDistortion = 0.004f;
                    HaloIntensity = 0f;
                    HaloRadius = 0.38f;
                    break;
                // A round ghost (0 blades) stretched by GhostAspect 2.15 gives the oval.
                case GhostPreset.AnamorphicOval:
                    GhostBlades = 0;
                    GhostIntensity = 1.10f;
                    GhostThresholdBoost = 0f;
                    GhostSize = 0.048f;
                    GhostAspect = 2.15f;
                    GhostCrispness = 0.55f;
                    GhostRing = 0.30f;
                    GhostDispersal = 0.40f;
                    ChromaticDistortion = 0.010f;
                    HaloIntensity = 0.42f;
                    HaloRadius = 0.40f;
                    break;
                case GhostPreset.HexagonalIris:
                    GhostBlades = 6;
                    GhostIntensity = 1.18f;
                    GhostThresholdBoost = 0f;
                    GhostSize = 0.052f;
                    GhostAspect = 1.0f;
                    GhostCrispness = 0.88f;
                    GhostRing = 0.45f;
                    GhostDispersal = 0.42f;
                    ChromaticDistortion = 0.008f;
                    HaloIntensity = 0.42f;
                    HaloRadius = 0.38f;
                    break;
                case GhostPreset.OctagonalCinema:
                    GhostBlades = 8;
                    GhostIntensity = 1.15f;
                    GhostThresholdBoost = 0f;
                    GhostSize = 0.056f;
                    GhostAspect = 1.0f;
                    GhostCrispness = 0.9f;
                    GhostRing = 0.18f;
                    GhostDispersal = 0.42f;
                    ChromaticDistortion = 0.008f;
                    HaloIntensity = 0.55f;
                    HaloRadius = 0.40f;
                    break;
                case GhostPreset.HaloRing:
                    GhostBlades = 0;
                    GhostIntensity = 0.85f;
                    GhostThresholdBoost = 0f;
                    GhostSize = 0.062f;
                    GhostAspect = 1.0f;
                    GhostCrispness = 0.78f;
                    GhostRing = 0.94f;
                    GhostDispersal = 0.44f;
                    ChromaticDistortion = 0.013f;
                    HaloIntensity = 1.15f;
                    HaloRadius = 0.38f;
                    break;
            }
        }

        private void SetStatus(string msg)
        {
            _statusMessage = msg;
            // Example: a message set at unscaled time 100 s is drawn until 103 s and then hidden
            // by the check at the end of DrawDebugWindow.
            _statusClearTime = Time.unscaledTime + 3.0f;
        }

        /// <summary>
        /// Writes one PROCEDURAL_LENS_FLARES node with floats formatted by Fmt and ints and bools
        /// converted by AddValue. Colours are split into R, G and B keys. DebugMode and the window
        /// size are not saved.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                ConfigNode root = new ConfigNode();
                ConfigNode node = root.AddNode("PROCEDURAL_LENS_FLARES");

                // The bools become "True" or "False" text, which bool.TryParse in ReadBool reads
                // back.
                node.AddValue("EffectEnabled", EffectEnabled);
                node.AddValue("InjectionStage", InjectionStage);
                node.AddValue("MasterIntensity", Fmt(MasterIntensity));
                node.AddValue("Threshold", Fmt(Threshold));
                node.AddValue("SoftKnee", Fmt(SoftKnee));
                node.AddValue("MaxLuminance", Fmt(MaxLuminance));
                node.AddValue("AutoAdaptStrength", Fmt(AutoAdaptStrength));
                node.AddValue("AdaptResponse", Fmt(AdaptResponse));
                node.AddValue("AdaptSpeedUp", Fmt(AdaptSpeedUp));
                node.AddValue("AdaptSpeedDown", Fmt(AdaptSpeedDown));
                node.AddValue("MinAutoThreshold", Fmt(MinAutoThreshold));
                node.AddValue("MaxAutoThreshold", Fmt(MaxAutoThreshold));
                node.AddValue("ReferenceLuminance", Fmt(ReferenceLuminance));
                node.AddValue("SpaceCoverageFloor", Fmt(SpaceCoverageFloor));
                node.AddValue("StreakDecay", Fmt(StreakDecay));
                node.AddValue("StreakSpread", Fmt(StreakSpread));
                node.AddValue("StreakChromatic", Fmt(StreakChromatic));
                node.AddValue("StreakIntensity", Fmt(StreakIntensity));
                node.AddValue("StreakAngle", Fmt(StreakAngle));
                node.AddValue("StreakTintR", Fmt(StreakTint.r));
                node.AddValue("StreakTintG", Fmt(StreakTint.g));
                node.AddValue("StreakTintB", Fmt(StreakTint.b));

                // Stored as the enum's integer value. LoadSettings clamps it back into the
                // Off..HaloRing range.
                node.AddValue("ActiveGhostPreset", (int)ActiveGhostPreset);
                node.AddValue("GhostIntensity", Fmt(GhostIntensity));
                node.AddValue("GhostDispersal", Fmt(GhostDispersal));
                node.AddValue("ChromaticDistortion", Fmt(ChromaticDistortion));
                node.AddValue("GhostThresholdBoost", Fmt(GhostThresholdBoost));
                node.AddValue("GhostSize", Fmt(GhostSize));
                node.AddValue("GhostAspect", Fmt(GhostAspect));
                node.AddValue("GhostBlades", GhostBlades);
                node.AddValue("GhostRing", Fmt(GhostRing));
                node.AddValue("GhostCrispness", Fmt(GhostCrispness));
                node.AddValue("HaloIntensity", Fmt(HaloIntensity));
                node.AddValue("HaloRadius", Fmt(HaloRadius));

                node.AddValue("OverrideScattererSunflare", OverrideScattererSunflare);
                node.AddValue("SuppressScattererGhosts", SuppressScattererGhosts);
                node.AddValue("SunSpikeCount", SunSpikeCount);
                node.AddValue("SunCoreHDRGain", Fmt(SunCoreHDRGain));
                node.AddValue("SunDiscSize", Fmt(SunDiscSize));
                node.AddValue("SunHaloIntensity", Fmt(SunHaloIntensity));
                node.AddValue("SunSpikeIntensity", Fmt(SunSpikeIntensity));
                node.AddValue("SunSpikeLength", Fmt(SunSpikeLength));
                node.AddValue("SunSpikeSharpness", Fmt(SunSpikeSharpness));
                node.AddValue("SunSecondarySpikes", Fmt(SunSecondarySpikes));
                node.AddValue("SunSpikeAngle", Fmt(SunSpikeAngle));
                node.AddValue("SunTintR", Fmt(SunTint.r));
                node.AddValue("SunTintG", Fmt(SunTint.g));
                node.AddValue("SunTintB", Fmt(SunTint.b));

                node.AddValue("OverhaulKSCLights", OverhaulKSCLights);
                node.AddValue("ReplaceKSCBeaconFlares", ReplaceKSCBeaconFlares);
                node.AddValue("RunwayEdgeBrightness", Fmt(RunwayEdgeBrightness));
                node.AddValue("RunwayPinpointTightness", Fmt(RunwayPinpointTightness));
                node.AddValue("RunwayEndBrightness", Fmt(RunwayEndBrightness));
                node.AddValue("KSCWindowEmissiveScale", Fmt(KSCWindowEmissiveScale));
                node.AddValue("KSCBeaconHDRScale", Fmt(KSCBeaconHDRScale));
                node.AddValue("KSCBeaconColorR", Fmt(KSCBeaconColor.r));
                node.AddValue("KSCBeaconColorG", Fmt(KSCBeaconColor.g));
                node.AddValue("KSCBeaconColorB", Fmt(KSCBeaconColor.b));

                node.AddValue("OverhaulVesselLights", OverhaulVesselLights);
                node.AddValue("StripWaterfallLightFlares", StripWaterfallLightFlares);
                node.AddValue("StripStockPartLightFlares", StripStockPartLightFlares);
                node.AddValue("PartLightHDRBoost", Fmt(PartLightHDRBoost));
                node.AddValue("BoostEVAHelmetLights", BoostEVAHelmetLights);
                node.AddValue("EVAHelmetHDRBoost", Fmt(EVAHelmetHDRBoost));

                // Only the position persists; the size comes from the active tab.
                node.AddValue("WindowX", Fmt(_windowRect.x));
                node.AddValue("WindowY", Fmt(_windowRect.y));

                // Any exception while building or saving is logged and shown as a status line
                // instead of propagating out of the GUI callback.
                root.Save(SettingsFilePath);
                Debug.Log("[ProceduralLensFlares] Saved settings to: " + SettingsFilePath);
                SetStatus("Saved Settings.cfg");
            }
            catch (Exception ex)
            {
                Debug.LogError("[ProceduralLensFlares] Failed to save Settings.cfg: " + ex);
                SetStatus("Error saving Settings.cfg (see KSP.log)");
            }
        }

        public void LoadSettings(bool showStatus)
        {
            // Every read falls back to the field's current value, so a missing or unparsable key
            // leaves that setting as it is. A Reload from the window therefore keeps in-session
            // edits for keys the file lacks.
            try
            {
                string path = SettingsFilePath;
                // A missing file is not an error. The status line is set only when the caller
                // asked for it.
                if (!File.Exists(path))
                {
                    if (showStatus) SetStatus("No Settings.cfg found yet.");
                    return;
                }

                ConfigNode root = ConfigNode.Load(path);
                // A missing root or node returns quietly without a status message, even when
                // showStatus is true.
                if (root == null) return;

                ConfigNode node = root.GetNode("PROCEDURAL_LENS_FLARES");
                if (node == null) return;

                EffectEnabled = ReadBool(node, "EffectEnabled", EffectEnabled);
                // A saved 5 becomes 2, and -1 becomes 0.
                InjectionStage = Mathf.Clamp(ReadInt(node, "InjectionStage", InjectionStage), 0, 2);
                MasterIntensity = ReadFloat(node, "MasterIntensity", MasterIntensity);
                Threshold = ReadFloat(node, "Threshold", Threshold);
                SoftKnee = ReadFloat(node, "SoftKnee", SoftKnee);
                MaxLuminance = ReadFloat(node, "MaxLuminance", MaxLuminance);
                AutoAdaptStrength = ReadFloat(node, "AutoAdaptStrength", AutoAdaptStrength);
                AdaptResponse = ReadFloat(node, "AdaptResponse", AdaptResponse);
                AdaptSpeedUp = ReadFloat(node, "AdaptSpeedUp", AdaptSpeedUp);
                AdaptSpeedDown = ReadFloat(node, "AdaptSpeedDown", AdaptSpeedDown);
                MinAutoThreshold = ReadFloat(node, "MinAutoThreshold", MinAutoThreshold);
                MaxAutoThreshold = ReadFloat(node, "MaxAutoThreshold", MaxAutoThreshold);
                ReferenceLuminance = ReadFloat(node, "ReferenceLuminance", ReferenceLuminance);
                SpaceCoverageFloor = ReadFloat(node, "SpaceCoverageFloor", SpaceCoverageFloor);
                StreakDecay = ReadFloat(node, "StreakDecay", StreakDecay);
                StreakSpread = ReadFloat(node, "StreakSpread", StreakSpread);
                StreakChromatic = ReadFloat(node, "StreakChromatic", StreakChromatic);
                StreakIntensity = ReadFloat(node, "StreakIntensity", StreakIntensity);
                // The angle is clamped to the same -90..90 range as its slider.
                StreakAngle = Mathf.Clamp(ReadFloat(node, "StreakAngle", StreakAngle), -90f, 90f);

                float tr = Mathf.Clamp01(ReadFloat(node, "StreakTintR", StreakTint.r));
                float tg = Mathf.Clamp01(ReadFloat(node, "StreakTintG", StreakTint.g));
                float tb = Mathf.Clamp01(ReadFloat(node, "StreakTintB", StreakTint.b));
                StreakTint = new Color(tr, tg, tb, 1f);

                // The value is clamped between the integer values of Off and HaloRing. The preset
                // is only relabelled; ApplyGhostPreset is not called, so the saved ghost values
                // read below take effect.
                int presetIndex = Mathf.Clamp(ReadInt(node, "ActiveGhostPreset", (int)ActiveGhostPreset), (int)GhostPreset.Off, (int)GhostPreset.HaloRing);
                ActiveGhostPreset = (GhostPreset)presetIndex;
                GhostIntensity = ReadFloat(node, "GhostIntensity", GhostIntensity);
                GhostDispersal = ReadFloat(node, "GhostDispersal", GhostDispersal);
                ChromaticDistortion = ReadFloat(node, "ChromaticDistortion", ChromaticDistortion);
                GhostThresholdBoost = ReadFloat(node, "GhostThresholdBoost", GhostThresholdBoost);
                GhostSize = ReadFloat(node, "GhostSize", GhostSize);
                GhostAspect = ReadFloat(node, "GhostAspect", GhostAspect);
                GhostBlades = ReadInt(node, "GhostBlades", GhostBlades);
                GhostRing = ReadFloat(node, "GhostRing", GhostRing);
                GhostCrispness = ReadFloat(node, "GhostCrispness", GhostCrispness);
                HaloIntensity = ReadFloat(node, "HaloIntensity", HaloIntensity);
                HaloRadius = ReadFloat(node, "HaloRadius", HaloRadius);

                OverrideScattererSunflare = ReadBool(node, "OverrideScattererSunflare", OverrideScattererSunflare);
                SuppressScattererGhosts = ReadBool(node, "SuppressScattererGhosts", SuppressScattererGhosts);
                // An unsupported saved count, such as 3, becomes 6.
                SunSpikeCount = SanitizeSunSpikeCount(ReadInt(node, "SunSpikeCount", SunSpikeCount));
                SunCoreHDRGain = ReadFloat(node, "SunCoreHDRGain", SunCoreHDRGain);
                // Some sun fields are clamped to their slider ranges here, while others, such as
                // SunCoreHDRGain, are taken as read.
                SunDiscSize = Mathf.Clamp(ReadFloat(node, "SunDiscSize", SunDiscSize), 0.05f, 1.0f);
                SunHaloIntensity = Mathf.Clamp(ReadFloat(node, "SunHaloIntensity", SunHaloIntensity), 0f, 2.0f);
                SunSpikeIntensity = ReadFloat(node, "SunSpikeIntensity", SunSpikeIntensity);
                SunSpikeLength = ReadFloat(node, "SunSpikeLength", SunSpikeLength);
                SunSpikeSharpness = Mathf.Clamp(ReadFloat(node, "SunSpikeSharpness", SunSpikeSharpness), 0.1f, 1.0f);
                SunSecondarySpikes = Mathf.Clamp01(ReadFloat(node, "SunSecondarySpikes", SunSecondarySpikes));
                SunSpikeAngle = Mathf.Clamp(ReadFloat(node, "SunSpikeAngle", SunSpikeAngle), -90f, 90f);

                float str = Mathf.Clamp01(ReadFloat(node, "SunTintR", SunTint.r));
                float stg = Mathf.Clamp01(ReadFloat(node, "SunTintG", SunTint.g));
                float stb = Mathf.Clamp01(ReadFloat(node, "SunTintB", SunTint.b));
                SunTint = new Color(str, stg, stb, 1f);

                OverhaulKSCLights = ReadBool(node, "OverhaulKSCLights", OverhaulKSCLights);
                ReplaceKSCBeaconFlares = ReadBool(node, "ReplaceKSCBeaconFlares", ReplaceKSCBeaconFlares);
                // RunwayEdgeBrightness is clamped to 0.10..12 and RunwayPinpointTightness to
                // 0.2..4, matching their sliders.
                RunwayEdgeBrightness = Mathf.Clamp(ReadFloat(node, "RunwayEdgeBrightness", RunwayEdgeBrightness), 0.10f, 12.0f);
                RunwayPinpointTightness = Mathf.Clamp(ReadFloat(node, "RunwayPinpointTightness", RunwayPinpointTightness), 0.2f, 4.0f);
                RunwayEndBrightness = ReadFloat(node, "RunwayEndBrightness", RunwayEndBrightness);
                KSCWindowEmissiveScale = ReadFloat(node, "KSCWindowEmissiveScale", KSCWindowEmissiveScale);
                KSCBeaconHDRScale = ReadFloat(node, "KSCBeaconHDRScale", KSCBeaconHDRScale);
                float kr = Mathf.Clamp01(ReadFloat(node, "KSCBeaconColorR", KSCBeaconColor.r));
                float kg = Mathf.Clamp01(ReadFloat(node, "KSCBeaconColorG", KSCBeaconColor.g));
                float kb = Mathf.Clamp01(ReadFloat(node, "KSCBeaconColorB", KSCBeaconColor.b));
                KSCBeaconColor = new Color(kr, kg, kb, 1f);

                OverhaulVesselLights = ReadBool(node, "OverhaulVesselLights", OverhaulVesselLights);
                StripWaterfallLightFlares = ReadBool(node, "StripWaterfallLightFlares", StripWaterfallLightFlares);
                StripStockPartLightFlares = ReadBool(node, "StripStockPartLightFlares", StripStockPartLightFlares);
                PartLightHDRBoost = Mathf.Clamp(ReadFloat(node, "PartLightHDRBoost", PartLightHDRBoost), 0.5f, 25.0f);
                BoostEVAHelmetLights = ReadBool(node, "BoostEVAHelmetLights", BoostEVAHelmetLights);
                EVAHelmetHDRBoost = Mathf.Clamp(ReadFloat(node, "EVAHelmetHDRBoost", EVAHelmetHDRBoost), 0.5f, 25.0f);

                // Keeps the window's top-left corner at least 120 px inside the screen. On
                // 1920x1080, x may go up to 1800 and y up to 960; on a screen smaller than 120 px
                // the coordinate becomes 0.
                float wx = ReadFloat(node, "WindowX", _windowRect.x);
                float wy = ReadFloat(node, "WindowY", _windowRect.y);
                _windowRect.x = Mathf.Clamp(wx, 0, Mathf.Max(0, Screen.width - 120));
                _windowRect.y = Mathf.Clamp(wy, 0, Mathf.Max(0, Screen.height - 120));

                // Marks everything dirty because any setting may have changed. During Start both
                // polishers are still null, so nothing is signalled.
                if (_worldPolisher != null) _worldPolisher.MarkDirty(true, true, true, true);
                if (_vesselPolisher != null) _vesselPolisher.MarkDirty();

                Debug.Log("[ProceduralLensFlares] Loaded Settings.cfg");
                if (showStatus) SetStatus("Reloaded Settings.cfg");
            }
            catch (Exception ex)
            {
                // Fields assigned before an exception keep their new values, so a failure can
                // leave the settings half loaded. It is logged either way.
                Debug.LogError("[ProceduralLensFlares] Failed to load Settings.cfg: " + ex);
                if (showStatus) SetStatus("Error loading Settings.cfg");
            }
        }

        private static string Fmt(float v)
        {
            // G6 with the invariant culture writes 0.972f as "0.972" and 20f as "20", always with
            // a dot as the decimal mark, which ReadFloat parses back.
            return v.ToString("G6", CultureInfo.InvariantCulture);
        }

        private static float ReadFloat(ConfigNode node, string key, float fallback)
        {
            // Null or empty values return the fallback. NumberStyles.Float accepts a sign, a
            // decimal point and an exponent such as "1.5E-3".
            string raw = node.GetValue(key);
            if (string.IsNullOrEmpty(raw)) return fallback;
            float parsed;
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static int ReadInt(ConfigNode node, string key, int fallback)
        {
            string raw = node.GetValue(key);
            if (string.IsNullOrEmpty(raw)) return fallback;
            int parsed;
            // NumberStyles.Integer rejects a decimal point, so "2.0" returns the fallback.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            string raw = node.GetValue(key);
            if (string.IsNullOrEmpty(raw)) return fallback;
            bool parsed;
            // bool.TryParse accepts "true" or "false" in any letter case. Values like "1" or "yes"
            // return the fallback.
            return bool.TryParse(raw, out parsed) ? parsed : fallback;
        }

        private bool EnsureShaderLoaded()
        {
            // Once the static cache holds a supported shader, every later call returns true
            // without touching the bundle.
            if (_cachedShader != null) return true;

            try
            {
                string asmPath = Assembly.GetExecutingAssembly().Location;
                string dllDir = Path.GetDirectoryName(asmPath);
                string bundlePath = Path.Combine(dllDir, "procedurallensflares.bundle");

                if (!File.Exists(bundlePath))
                {
                    Debug.LogError("[ProceduralLensFlares] Bundle not found at: " + bundlePath);
                    return false;
                }

                AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null)
                {
                    Debug.LogError("[ProceduralLensFlares] Failed to load AssetBundle from: " + bundlePath);
                    return false;
                }

                // First tries the asset path, then scans every shader in the bundle for the name
                // Hidden/ProceduralLensFlares.
                _cachedShader = bundle.LoadAsset<Shader>("Assets/Shaders/ProceduralLensFlares.shader");
                if (_cachedShader == null)
                {
                    Shader[] allShaders = bundle.LoadAllAssets<Shader>();
                    foreach (var s in allShaders)
                    {
                        if (s != null && s.name == "Hidden/ProceduralLensFlares")
                        {
                            _cachedShader = s;
                            break;
                        }
                    }
                }
                // Unload(false) releases the bundle but keeps the assets already loaded from it,
                // so the cached shader stays usable. Because the bundle is not left open, a later
                // instance can load the file again.
                bundle.Unload(false);

                // isSupported is false when no subshader can run on this GPU. Returning false
                // makes Start disable this component, and the unusable shader is not kept.
                if (_cachedShader == null || !_cachedShader.isSupported)
                {
                    _cachedShader = null;
                    Debug.LogError("[ProceduralLensFlares] Shader missing or unsupported on this GPU.");
                    return false;
                }

                Debug.Log("[ProceduralLensFlares] v" + ModVersion + " Shader loaded: " + _cachedShader.name);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[ProceduralLensFlares] Exception loading bundle: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Draws nothing while the window is hidden.
        /// </summary>
        void OnGUI()
        {
            if (!_showGui) return;

            // Heights per tab: Exposure 445, Streaks 485, Ghosts 535, World 580, Vessel 400, Debug
            // 490.
            int guiH = 445;
            if (_activeTab == 1) guiH = 485;
            else if (_activeTab == 2) guiH = 535;
            else if (_activeTab == 3) guiH = 580;
            else if (_activeTab == 4) guiH = 400;
            else if (_activeTab == 5) guiH = 490;

            _windowRect.width = 445;
            _windowRect.height = guiH;

            // GUI.Window returns the rect after any dragging. Storing it keeps the position across
            // frames and lets SaveSettings write it.
            _windowRect = GUI.Window(849210, _windowRect, DrawDebugWindow, "Procedural Lens Flares v" + ModVersion);
        }

        /// <summary>
        /// Draws the header, the master gain, the tab grid, the chosen tab, then the
        /// Save/Reload/Reset row and the status line. Sliders write straight into the public fields
        /// every frame; only the World and Vessel tabs track changes and call MarkDirty.
        /// </summary>
        void DrawDebugWindow(int id)
        {
            // The vertical group opened here is closed just before DragWindow, after the status
            // line.
            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal();
            EffectEnabled = GUILayout.Toggle(EffectEnabled, " Enable Lens Flares (Alt+F8)");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", GUILayout.Width(26f)))
            {
                SetGuiVisible(false);
            }
            GUILayout.EndHorizontal();

            // HasTUFX is checked first, then HDR on an existing hook. No notice appears while no
            // hook exists yet.
            if (!HasTUFX)
            {
                GUILayout.Label("Inactive: Requires TUFX with HDR enabled.");
            }
            else if (_activeHook != null && !_activeHook.CameraAllowHDR)
            {
                GUILayout.Label("Inactive: Enable HDR in your TUFX profile.");
            }

            MasterIntensity = DrawSlider("Master Flare Gain", MasterIntensity, 0f, 3f, "F2");
            GUILayout.Space(4);

            // The grid index is the _activeTab number used by the branches below and by OnGUI's
            // height table.
            string[] tabNames = { "Exposure", "Streaks", "Ghosts", "World", "Vessel", "Debug" };
            _activeTab = GUILayout.SelectionGrid(_activeTab, tabNames, 6);
            GUILayout.Space(6);

            // The Exposure sliders write their fields directly, with no change tracking.
            if (_activeTab == 0)
            {
                Threshold = DrawSlider("Base HDR Threshold", Threshold, 0.20f, 10.0f, "F2");
                SoftKnee = DrawSlider("Soft Knee", SoftKnee, 0.05f, 1.0f, "F2");
                AutoAdaptStrength = DrawSlider("Eye Adapt Strength", AutoAdaptStrength, 0f, 1.0f, "F2");
                AdaptResponse = DrawSlider("Adapt Curve Slope", AdaptResponse, 0.15f, 1.0f, "F2");
                SpaceCoverageFloor = DrawSlider("Space Lit Cutoff", SpaceCoverageFloor, 0.005f, 0.15f, "F3");
                MinAutoThreshold = DrawSlider("Night Min Thresh", MinAutoThreshold, 0.3f, 3.0f, "F2");
                MaxAutoThreshold = DrawSlider("Day Max Thresh", MaxAutoThreshold, 2.0f, 12.0f, "F2");
                AdaptSpeedUp = DrawSlider("Adapt Speed (Bright)", AdaptSpeedUp, 0.2f, 8.0f, "F1");
                AdaptSpeedDown = DrawSlider("Adapt Speed (Dark)", AdaptSpeedDown, 0.2f, 6.0f, "F1");
                MaxLuminance = DrawSlider("HDR Peak Clamp", MaxLuminance, 5.0f, 100.0f, "F0");
            }
            else if (_activeTab == 1)
            {
                StreakIntensity = DrawSlider("Streak Intensity", StreakIntensity, 0f, 4.0f, "F2");
                // Shown as "Streak Length" with three decimals because useful values sit close to
                // 1.
                StreakDecay = DrawSlider("Streak Length", StreakDecay, 0.85f, 0.992f, "F3");
                StreakSpread = DrawSlider("Streak Spread", StreakSpread, 0.4f, 2.0f, "F2");
                StreakChromatic = DrawSlider("Wing Dispersion", StreakChromatic, 0.0f, 1.0f, "F2");

                GUILayout.BeginHorizontal();
                GUILayout.Label("Streak Angle: " + StreakAngle.ToString("F1") + " deg", GUILayout.Width(180));
                StreakAngle = GUILayout.HorizontalSlider(StreakAngle, -90f, 90f);
                if (GUILayout.Button("0", GUILayout.Width(24f))) StreakAngle = 0f;
                GUILayout.EndHorizontal();

                GUILayout.Space(5);
                GUILayout.Label("Streak Color Tint Presets:");
                GUILayout.BeginHorizontal();
                // "Cinema Cyan" is the same colour as the default StreakTint.
                if (GUILayout.Button("Anam Blue")) StreakTint = new Color(0.55f, 0.8f, 1.0f, 1f);
                if (GUILayout.Button("Cinema Cyan")) StreakTint = new Color(0.84f, 0.93f, 1.0f, 1f);
                if (GUILayout.Button("Pure White")) StreakTint = new Color(1f, 1f, 1f, 1f);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Warm Gold")) StreakTint = new Color(1.0f, 0.88f, 0.65f, 1f);
                if (GUILayout.Button("Amber")) StreakTint = new Color(1.0f, 0.68f, 0.38f, 1f);
                if (GUILayout.Button("Violet")) StreakTint = new Color(0.82f, 0.68f, 1.0f, 1f);
                GUILayout.EndHorizontal();
                GUILayout.Space(4);

                // The tint is rebuilt from the three sliders every frame, with alpha 1.
                float tr = DrawSlider("Tint Red", StreakTint.r, 0f, 1f, "F2");
                float tg = DrawSlider("Tint Green", StreakTint.g, 0f, 1f, "F2");
                float tb = DrawSlider("Tint Blue", StreakTint.b, 0f, 1f, "F2");
                StreakTint = new Color(tr, tg, tb, 1f);
            }
            else if (_activeTab == 2)
            {
                // The grid index is cast straight to GhostPreset, so the labels must stay in the
                // enum's integer order. The preset is applied only when the selection changes, so
                // slider edits survive redraws.
                string[] pNames = { "Off", "Clean", "Anam. Oval", "6-Hex Iris", "8-Oct Cinema", "Halo Ring" };
                int newP = GUILayout.SelectionGrid((int)ActiveGhostPreset, pNames, 3);
                if (newP != (int)ActiveGhostPreset) ApplyGhostPreset((GhostPreset)newP);

                GUILayout.Space(4);

                string[] shapeNames = { "Circle", "5-Pen", "6-Hex", "7-Hep", "8-Oct" };
                int[] shapeVals = { 0, 5, 6, 7, 8 };
                // Array.IndexOf gives -1 for a blade count not in the list, which falls back to
                // index 0 (Circle).
                int currentShapeIdx = System.Array.IndexOf(shapeVals, GhostBlades);
                if (currentShapeIdx < 0) currentShapeIdx = 0;

                int newShapeIdx = GUILayout.SelectionGrid(currentShapeIdx, shapeNames, 5);
                GhostBlades = shapeVals[newShapeIdx];

                GUILayout.Space(4);

                GhostIntensity = DrawSlider("Ghost Intensity", GhostIntensity, 0f, 2.5f, "F2");
                GhostCrispness = DrawSlider("Ghost Crispness", GhostCrispness, 0f, 1f, "F2");
                GhostThresholdBoost = DrawSlider("Ghost Extra Cutoff", GhostThresholdBoost, 0f, 6f, "F2");
                GhostSize = DrawSlider("Ghost Size", GhostSize, 0.015f, 0.12f, "F3");
                GhostAspect = DrawSlider("Ghost Aspect Squash", GhostAspect, 0.6f, 2.6f, "F2");
                GhostRing = DrawSlider("Ghost Iris Rim", GhostRing, 0f, 1f, "F2");
                GhostDispersal = DrawSlider("Ghost Axis Spread", GhostDispersal, 0.15f, 0.75f, "F2");
                ChromaticDistortion = DrawSlider("Chromatic Shift", ChromaticDistortion, 0f, 0.025f, "F3");
                HaloIntensity = DrawSlider("Halo Ring Intensity", HaloIntensity, 0f, 1.5f, "F2");
                HaloRadius = DrawSlider("Halo Ring Radius", HaloRadius, 0.18f, 0.65f, "F2");
            }
            else if (_activeTab == 3)
            {
                // Four flags collect the changes made while drawing and become MarkDirty calls
                // once the scroll view closes.
                bool changedScatter = false;
                bool changedSunVisuals = false;
                bool changedKsc = false;
                bool changedBeaconToggle = false;

                _worldScrollPos = GUILayout.BeginScrollView(_worldScrollPos, GUILayout.Height(420));

                GUILayout.Label("-- HDR Scatterer Sunflare --");
                bool ov = GUILayout.Toggle(OverrideScattererSunflare, " Override Scatterer Sunflare (HDR)");
                if (ov != OverrideScattererSunflare) { OverrideScattererSunflare = ov; changedScatter = true; }

                bool sg = GUILayout.Toggle(SuppressScattererGhosts, " Suppress Scatterer Built-In Ghosts");
                if (sg != SuppressScattererGhosts) { SuppressScattererGhosts = sg; changedScatter = true; }

                GUILayout.Label("Sun Diffraction Spikes:");
                // The fallback index 4 is the "6-Pt" entry, the same default that
                // SanitizeSunSpikeCount uses.
                int curIdx = System.Array.IndexOf(ValidSunSpikeCounts, SunSpikeCount);
                if (curIdx < 0) curIdx = 4;
                int newIdx = GUILayout.SelectionGrid(curIdx, SunSpikeLabels, 4);
                if (newIdx != curIdx)
                {
                    SunSpikeCount = ValidSunSpikeCounts[newIdx];
                    changedScatter = true;
                    changedSunVisuals = true;
                }

                float scg = DrawSlider("Sun Core HDR Gain", SunCoreHDRGain, 0.5f, 8.0f, "F2", 165);
                // The 0.001 tolerance stops an unchanged slider from marking the sun dirty on
                // every redraw. The spike angle below uses 0.05 degrees.
                if (Mathf.Abs(scg - SunCoreHDRGain) > 0.001f) { SunCoreHDRGain = scg; changedScatter = true; changedSunVisuals = true; }

                float sdz = DrawSlider("Sun Disc Size", SunDiscSize, 0.05f, 1.0f, "F2", 165);
                if (Mathf.Abs(sdz - SunDiscSize) > 0.001f) { SunDiscSize = sdz; changedScatter = true; changedSunVisuals = true; }

                float shi = DrawSlider("Sun Core Halo", SunHaloIntensity, 0f, 2.0f, "F2", 165);
                if (Mathf.Abs(shi - SunHaloIntensity) > 0.001f) { SunHaloIntensity = shi; changedScatter = true; changedSunVisuals = true; }

                float ssi = DrawSlider("Sun Spike Intensity", SunSpikeIntensity, 0f, 3.0f, "F2", 165);
                if (Mathf.Abs(ssi - SunSpikeIntensity) > 0.001f) { SunSpikeIntensity = ssi; changedScatter = true; changedSunVisuals = true; }

                float ssl = DrawSlider("Sun Spike Length", SunSpikeLength, 0.15f, 1.0f, "F2", 165);
                if (Mathf.Abs(ssl - SunSpikeLength) > 0.001f) { SunSpikeLength = ssl; changedScatter = true; changedSunVisuals = true; }

                float ssh = DrawSlider("Sun Spike Sharpness", SunSpikeSharpness, 0.1f, 1.0f, "F2", 165);
                if (Mathf.Abs(ssh - SunSpikeSharpness) > 0.001f) { SunSpikeSharpness = ssh; changedScatter = true; changedSunVisuals = true; }

                float sse = DrawSlider("Secondary Spikes", SunSecondarySpikes, 0f, 1.0f, "F2", 165);
                if (Mathf.Abs(sse - SunSecondarySpikes) > 0.001f) { SunSecondarySpikes = sse; changedScatter = true; changedSunVisuals = true; }

                GUILayout.BeginHorizontal();
                GUILayout.Label("Sun Spike Angle: " + SunSpikeAngle.ToString("F1") + " deg", GUILayout.Width(165));
                float ang = GUILayout.HorizontalSlider(SunSpikeAngle, -90f, 90f);
                // The reset button sets the local ang to zero, and the comparison below turns that
                // into a change.
                if (GUILayout.Button("0", GUILayout.Width(24))) ang = 0f;
                GUILayout.EndHorizontal();
                if (Mathf.Abs(ang - SunSpikeAngle) > 0.05f) { SunSpikeAngle = ang; changedScatter = true; changedSunVisuals = true; }

                GUILayout.Space(3);
                GUILayout.Label("Sun Color Tint:");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("White")) { SunTint = new Color(1.0f, 1.0f, 1.0f, 1f); changedScatter = true; changedSunVisuals = true; }
                if (GUILayout.Button("Warm")) { SunTint = new Color(1.0f, 0.94f, 0.84f, 1f); changedScatter = true; changedSunVisuals = true; }
                if (GUILayout.Button("Golden")) { SunTint = new Color(1.0f, 0.85f, 0.64f, 1f); changedScatter = true; changedSunVisuals = true; }
                if (GUILayout.Button("Cool")) { SunTint = new Color(0.86f, 0.94f, 1.0f, 1f); changedScatter = true; changedSunVisuals = true; }
                GUILayout.EndHorizontal();

                float str = DrawSlider("Sun Tint Red", SunTint.r, 0.2f, 1.0f, "F2", 165);
                float stg = DrawSlider("Sun Tint Green", SunTint.g, 0.2f, 1.0f, "F2", 165);
                float stb = DrawSlider("Sun Tint Blue", SunTint.b, 0.2f, 1.0f, "F2", 165);
                // A change in any one channel rebuilds the whole tint and counts as both a scatter
                // change and a sun visual change.
                if (Mathf.Abs(str - SunTint.r) > 0.001f || Mathf.Abs(stg - SunTint.g) > 0.001f || Mathf.Abs(stb - SunTint.b) > 0.001f)
                {
                    SunTint = new Color(str, stg, stb, 1f);
                    changedScatter = true;
                    changedSunVisuals = true;
                }

                GUILayout.Space(8);
                GUILayout.Label("-- Launch Site & Airfield Lights --");
                bool ok = GUILayout.Toggle(OverhaulKSCLights, " Overhaul Site & Airfield Emissives");
                if (ok != OverhaulKSCLights) { OverhaulKSCLights = ok; changedKsc = true; }

                bool rf = GUILayout.Toggle(ReplaceKSCBeaconFlares, " Replace Stock Flares (Beacons / Runway)");
                if (rf != ReplaceKSCBeaconFlares) { ReplaceKSCBeaconFlares = rf; changedKsc = true; }

                // The same field gets a different label depending on ReplaceKSCBeaconFlares.
                string runwayLabel = ReplaceKSCBeaconFlares ? "Runway Edge Bulb HDR" : "Runway Edge Sprite";
                float rb = DrawSlider(runwayLabel, RunwayEdgeBrightness, 0.10f, 12.0f, "F2", 165);
                if (Mathf.Abs(rb - RunwayEdgeBrightness) > 0.001f) { RunwayEdgeBrightness = rb; changedKsc = true; }

                // The tightness slider appears only when stock flares are kept. Changing it also
                // sets changedBeaconToggle, which becomes the third MarkDirty argument.
                if (!ReplaceKSCBeaconFlares)
                {
                    float rt = DrawSlider("Sprite Tightness", RunwayPinpointTightness, 0.2f, 4.0f, "F2", 165);
                    if (Mathf.Abs(rt - RunwayPinpointTightness) > 0.001f) { RunwayPinpointTightness = rt; changedKsc = true; changedBeaconToggle = true; }
                }

                float re = DrawSlider("Glideslope Lens HDR", RunwayEndBrightness, 0.5f, 15.0f, "F2", 165);
                if (Mathf.Abs(re - RunwayEndBrightness) > 0.001f) { RunwayEndBrightness = re; changedKsc = true; }

                float kw = DrawSlider("Building Window Scale", KSCWindowEmissiveScale, 0.15f, 2.00f, "F2", 165);
                if (Mathf.Abs(kw - KSCWindowEmissiveScale) > 0.001f) { KSCWindowEmissiveScale = kw; changedKsc = true; }

                GUILayout.Space(4);
                GUILayout.Label("-- Tower Beacon HDR & Color --");
                float bhdr = DrawSlider("Tower Beacon HDR", KSCBeaconHDRScale, 0.5f, 30.0f, "F2", 165);
                if (Mathf.Abs(bhdr - KSCBeaconHDRScale) > 0.001f) { KSCBeaconHDRScale = bhdr; changedKsc = true; }

                GUILayout.BeginHorizontal();
                // Each colour preset also resets KSCBeaconHDRScale to 20.
                if (GUILayout.Button("Stock")) { KSCBeaconColor = new Color(1.0f, 0.43f, 0.39f, 1f); KSCBeaconHDRScale = 20f; changedKsc = true; }
                if (GUILayout.Button("Deep Red")) { KSCBeaconColor = new Color(1.0f, 0.01f, 0.003f, 1f); KSCBeaconHDRScale = 20f; changedKsc = true; }
                if (GUILayout.Button("Av Red")) { KSCBeaconColor = new Color(1.0f, 0.03f, 0.008f, 1f); KSCBeaconHDRScale = 20f; changedKsc = true; }
                if (GUILayout.Button("Orange")) { KSCBeaconColor = new Color(1.0f, 0.14f, 0.015f, 1f); KSCBeaconHDRScale = 20f; changedKsc = true; }
                if (GUILayout.Button("Amber")) { KSCBeaconColor = new Color(1.0f, 0.45f, 0.03f, 1f); KSCBeaconHDRScale = 20f; changedKsc = true; }
                GUILayout.EndHorizontal();

                float br = DrawSlider("Beacon Red", KSCBeaconColor.r, 0f, 1f, "F3", 165);
                float bg = DrawSlider("Beacon Green", KSCBeaconColor.g, 0f, 1f, "F3", 165);
                float bb = DrawSlider("Beacon Blue", KSCBeaconColor.b, 0f, 1f, "F3", 165);
                // The beacon channels use a 0.0005 tolerance, finer than the other sliders and
                // matching their three-decimal display.
                if (Mathf.Abs(br - KSCBeaconColor.r) > 0.0005f || Mathf.Abs(bg - KSCBeaconColor.g) > 0.0005f || Mathf.Abs(bb - KSCBeaconColor.b) > 0.0005f)
                {
                    KSCBeaconColor = new Color(br, bg, bb, 1f);
                    changedKsc = true;
                }

                GUILayout.EndScrollView();

                // Sun changes call MarkDirty(true, false, false, changedSunVisuals), and
                // site-light changes call MarkDirty(false, true, changedBeaconToggle, false). Both
                // calls can happen in the same frame.
                if (_worldPolisher != null)
                {
                    if (changedScatter) _worldPolisher.MarkDirty(true, false, false, changedSunVisuals);
                    if (changedKsc) _worldPolisher.MarkDirty(false, true, changedBeaconToggle, false);
                }
            }
            else if (_activeTab == 4)
            {
                // A single flag covers every vessel setting, because
                // VesselLightingPolisher.MarkDirty takes no arguments.
                bool changedVessel = false;
                GUILayout.Label("-- Vessel Light Parts & Landing Gear --");
                GUILayout.Label("(Engines and cockpit windows are untouched)");

                bool ov = GUILayout.Toggle(OverhaulVesselLights, " Boost Light Part Lenses (Syncs w/ PAW)");
                if (ov != OverhaulVesselLights) { OverhaulVesselLights = ov; changedVessel = true; }

                bool wf = GUILayout.Toggle(StripWaterfallLightFlares, " Strip Waterfall Baked Flares on Light Parts");
                if (wf != StripWaterfallLightFlares) { StripWaterfallLightFlares = wf; changedVessel = true; }

                bool sf = GUILayout.Toggle(StripStockPartLightFlares, " Strip Stock Flares on Light Parts & Gear");
                if (sf != StripStockPartLightFlares) { StripStockPartLightFlares = sf; changedVessel = true; }

                float hb = DrawSlider("Light Lens HDR Boost", PartLightHDRBoost, 0.5f, 25.0f, "F2", 180);
                if (Mathf.Abs(hb - PartLightHDRBoost) > 0.001f) { PartLightHDRBoost = hb; changedVessel = true; }

                GUILayout.Space(8);
                GUILayout.Label("-- EVA Kerbal Helmet Lights --");
                bool be = GUILayout.Toggle(BoostEVAHelmetLights, " Boost EVA Helmet Lights (HDR)");
                if (be != BoostEVAHelmetLights) { BoostEVAHelmetLights = be; changedVessel = true; }

                float eh = DrawSlider("EVA Helmet HDR Boost", EVAHelmetHDRBoost, 0.5f, 25.0f, "F2", 180);
                if (Mathf.Abs(eh - EVAHelmetHDRBoost) > 0.001f) { EVAHelmetHDRBoost = eh; changedVessel = true; }

                // In the tracking station the polisher is null. Edits are still stored and saved,
                // and only a notice is shown.
                if (_vesselPolisher != null)
                {
                    if (changedVessel) _vesselPolisher.MarkDirty();
                }
                else
                {
                    GUILayout.Space(6);
                    GUILayout.Label("Vessel light overhaul is active in Flight scene.");
                }
            }
            else if (_activeTab == 5)
            {
                GUILayout.Label("-- Pipeline Injection & Visualization --");
                string[] stgNames = { "Pre-TUFX", "BeforeImgFX", "Post-TUFX" };
                // The grid index is stored unchanged as InjectionStage, and GetTargetCameraEvent
                // reads 0, 1 and 2 the same way.
                InjectionStage = GUILayout.SelectionGrid(InjectionStage, stgNames, 3);

                GUILayout.Space(3);
                string[] dbgNames = { "Normal", "Buffer Only", "HDR Map" };
                DebugMode = GUILayout.SelectionGrid(DebugMode, dbgNames, 3);
                // The legend is shown only for DebugMode 2, the "HDR Map" entry.
                if (DebugMode == 2) GUILayout.Label("Gray<1 | Cyan 1-2.5 | Yel 2.5-6 | Red 6-15 | Wht>15");

                GUILayout.Space(4);
                if (!HasTUFX)
                {
                    GUILayout.Label("Status: Inactive (TUFX not detected)");
                }
                else if (_activeHook != null && !_activeHook.CameraAllowHDR)
                {
                    GUILayout.Label("Status: Inactive (Enable HDR in TUFX profile)");
                }
                else if (_activeHook != null)
                {
                    string camStr = IsUsingPlanetariumCamera ? "Map" : "Flt";
                    // Lit multiplies LitCoverage by 100 and prints no decimals, so 0.254 shows as
                    // "25%".
                    GUILayout.Label(string.Format(
                        "[{0}] Lum:{1:F3} | Thresh:{2:F2} | Lit:{3:F0}% | HDR:OK",
                        camStr, _activeHook.AdaptedLuminance, _activeHook.EffectiveThreshold, _activeHook.LitCoverage * 100f));
                }

                GUILayout.Space(10);
                GUILayout.Label("-- World & Launch Site Hooks --");
                // The counts and buttons appear only when the world polisher exists, which is
                // after Start has run.
                if (_worldPolisher != null)
                {
                    GUILayout.Label(string.Format(
                        "Sun:{0} | Rwy:{1} | Bldgs:{2} | Beacons:{3}",
                        _worldPolisher.HookedSunflareCount,
                        _worldPolisher.HookedRunwayCount,
                        _worldPolisher.HookedBuildingCount,
                        _worldPolisher.HookedBeaconCount));
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Rescan Scene"))
                    {
                        _worldPolisher.RescanScene();
                        SetStatus("Rescanned Scatterer & site lights.");
                    }
                    if (GUILayout.Button("Log World Hooks"))
                    {
                        _worldPolisher.LogDiagnostics();
                        SetStatus("Wrote world hook summary to KSP.log");
                    }
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(10);
                GUILayout.Label("-- Vessel Light & EVA Hooks --");
                if (_vesselPolisher != null)
                {
                    GUILayout.Label(string.Format(
                        "Lights:{0} | WF:{1} | StockFlares:{2} | EVA:{3}",
                        _vesselPolisher.HookedLightPartCount,
                        _vesselPolisher.HookedWaterfallFlareCount,
                        _vesselPolisher.HookedStockFlareCount,
                        _vesselPolisher.HookedEVACount));
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Rescan Vessels"))
                    {
                        _vesselPolisher.RescanLoadedVessels();
                        SetStatus("Rescanned loaded vessel lights & EVA.");
                    }
                    if (GUILayout.Button("Log Vessel Hooks"))
                    {
                        _vesselPolisher.LogDiagnostics();
                        SetStatus("Wrote vessel light summary to KSP.log");
                    }
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GUILayout.Label("Vessel hooks are active in Flight scene.");
                }
            }

            GUILayout.FlexibleSpace();
            GUILayout.Space(4);

            GUILayout.BeginHorizontal();
            // Reload passes true so its result appears in the status line. Reset Defaults changes
            // the fields but does not save them.
            if (GUILayout.Button("Save .cfg")) SaveSettings();
            if (GUILayout.Button("Reload")) LoadSettings(true);
            if (GUILayout.Button("Reset Defaults")) ResetToDefaults(true);
            GUILayout.EndHorizontal();

            // The message is hidden once the unscaled clock passes the time SetStatus recorded.
            if (!string.IsNullOrEmpty(_statusMessage) && Time.unscaledTime < _statusClearTime)
            {
                GUILayout.Label(_statusMessage);
            }

            GUILayout.EndVertical();
            // DragWindow with no rect makes the whole window a drag handle. It is called last so
            // the controls drawn earlier receive their clicks first.
            GUI.DragWindow();
        }

        private float DrawSlider(string label, float value, float min, float max, string fmt, float labelWidth = 180f)
        {
            // The label shows the current value in the given format at a fixed width: 180 by
            // default, 165 on the World tab. The new value is returned, and callers compare it
            // with the old one when they track changes.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label + ": " + value.ToString(fmt), GUILayout.Width(labelWidth));
            value = GUILayout.HorizontalSlider(value, min, max);
            GUILayout.EndHorizontal();
            return value;
        }

        void OnDestroy()
        {
            // Unsubscribes first so no launcher event reaches this destroyed instance, then
            // removes the button and frees the icon texture.
            GameEvents.onGUIApplicationLauncherReady.Remove(OnAppLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnAppLauncherDestroyed);
            RemoveToolbarButton();
            if (_appIcon != null)
            {
                Destroy(_appIcon);
                _appIcon = null;
            }

            if (_vesselPolisher != null)
            {
                Destroy(_vesselPolisher);
                _vesselPolisher = null;
            }

            if (_worldPolisher != null)
            {
                Destroy(_worldPolisher);
                _worldPolisher = null;
            }

            // The hooks sit on camera GameObjects rather than this one, so they are destroyed here
            // explicitly. The static cached shader is kept for the next scene.
            if (_flightHook != null)
            {
                Destroy(_flightHook);
                _flightHook = null;
            }
            if (_mapHook != null)
            {
                Destroy(_mapHook);
                _mapHook = null;
            }
        }
    }
}
