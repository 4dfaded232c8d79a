/*
 * Attached to a camera, this component injects two command buffers that draw procedural lens
 * effects into that camera's image, using settings read from a controller each frame. Initialize
 * must run first: it builds the material, a persistent 1x1 float texture and both buffers, and
 * until then OnPreRender does nothing. Every OnPreRender pushes controller values into the
 * material and refills the sun buffer. It rebuilds the main buffer only when size, debug mode,
 * enable state or target event changed. The main buffer writes a reduced result into the
 * persistent texture, which is read back asynchronously into the public luminance, threshold and
 * coverage properties, and OnDisable and OnDestroy unregister and free what Initialize created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralLensFlares
{
    public class LensFlareCommandHook : MonoBehaviour
    {
        /// <summary>
        /// Public switch for this camera; OnPreRender requires it, the controller's HasTUFX and the
        /// camera's HDR setting before either buffer is registered.
        /// </summary>
        public bool IsCameraActive = true;
        /// <summary>
        /// Copied from the camera at the start of every OnPreRender that passes its null and size
        /// checks, so it is false until the first such frame.
        /// </summary>
        public bool CameraAllowHDR { get; private set; }

        private ProceduralLensFlareController _controller;
        private Camera _camera;
        private Material _material;
        /// <summary>
        /// _cmd holds the main flare chain and is rebuilt only on change; _sunCmd is cleared and
        /// refilled every frame because its draw entries come fresh from the world polisher each
        /// time.
        /// </summary>
        private CommandBuffer _cmd;
        private CommandBuffer _sunCmd;
        private bool _isPlanetariumCam;

        /// <summary>
        /// Persistent 1x1 ARGBFloat target that survives between frames, unlike the temporaries;
        /// the main buffer copies into it and the asynchronous readback reads its single texel.
        /// </summary>
        private RenderTexture _adaptedExposureRT;
        /// <summary>
        /// Keeps only one readback in flight; set on request and cleared in OnExposureReadback,
        /// including when the request fails.
        /// </summary>
        private bool _readbackPending;
        private float _lastReadbackTime;

        /// <summary>
        /// Remembers the event _cmd was last registered at, so it can be removed from that same
        /// event when the controller picks another.
        /// </summary>
        private CameraEvent _registeredEvent = CameraEvent.AfterHaloAndLensFlares;
        /// <summary>
        /// The -1 sentinels never match a real size or debug mode, so the first OnPreRender always
        /// rebuilds; Initialize resets _lastWidth for the same reason.
        /// </summary>
        private int _lastWidth = -1, _lastHeight = -1, _lastDebugMode = -1;
        private bool _isRegistered = false;
        private bool _isSunRegistered = false;
        private bool _lastFlaresEnabled = false;
        /// <summary>
        /// Reused across frames so filling sun entries and setting per-draw textures allocate no
        /// new list or property block each frame.
        /// </summary>
        private readonly List<WorldLightingPolisher.ScattererSunDrawEntry> _sunEntries = new List<WorldLightingPolisher.ScattererSunDrawEntry>();
        private readonly MaterialPropertyBlock _sunMPB = new MaterialPropertyBlock();

        /// <summary>
        /// Defaults hold until the first successful readback replaces them with the x, y and z
        /// channels of the persistent texel.
        /// </summary>
        public float AdaptedLuminance { get; private set; } = 0.45f;
        public float EffectiveThreshold { get; private set; } = 3.0f;
        public float LitCoverage { get; private set; } = 0f;

        /// <summary>
        /// Property IDs are hashed once, so the per-frame Set calls avoid string lookups.
        /// </summary>
        private static readonly int ID_CameraTexelSize = Shader.PropertyToID("_CameraTexelSize");
        private static readonly int ID_QuarterTexelSize = Shader.PropertyToID("_QuarterTexelSize");
        private static readonly int ID_DeltaTime = Shader.PropertyToID("_DeltaTime");
        private static readonly int ID_Threshold = Shader.PropertyToID("_Threshold");
        private static readonly int ID_SoftKnee = Shader.PropertyToID("_SoftKnee");
        private static readonly int ID_MaxLuminance = Shader.PropertyToID("_MaxLuminance");
        private static readonly int ID_AutoAdaptStrength = Shader.PropertyToID("_AutoAdaptStrength");
        private static readonly int ID_AdaptResponse = Shader.PropertyToID("_AdaptResponse");
        private static readonly int ID_AdaptSpeedUp = Shader.PropertyToID("_AdaptSpeedUp");
        private static readonly int ID_AdaptSpeedDown = Shader.PropertyToID("_AdaptSpeedDown");
        private static readonly int ID_MinAutoThreshold = Shader.PropertyToID("_MinAutoThreshold");
        private static readonly int ID_MaxAutoThreshold = Shader.PropertyToID("_MaxAutoThreshold");
        private static readonly int ID_ReferenceLuminance = Shader.PropertyToID("_ReferenceLuminance");
        private static readonly int ID_SpaceCoverageFloor = Shader.PropertyToID("_SpaceCoverageFloor");
        private static readonly int ID_StreakDecay = Shader.PropertyToID("_StreakDecay");
        private static readonly int ID_StreakSpread = Shader.PropertyToID("_StreakSpread");
        private static readonly int ID_StreakChromatic = Shader.PropertyToID("_StreakChromatic");
        private static readonly int ID_StreakStride = Shader.PropertyToID("_StreakStride");
        private static readonly int ID_StreakDirection = Shader.PropertyToID("_StreakDirection");
        private static readonly int ID_StreakIntensity = Shader.PropertyToID("_StreakIntensity");
        private static readonly int ID_StreakTint = Shader.PropertyToID("_StreakTint");
        private static readonly int ID_StreakAxis = Shader.PropertyToID("_StreakAxis");
        private static readonly int ID_GhostIntensity = Shader.PropertyToID("_GhostIntensity");
        private static readonly int ID_GhostDispersal = Shader.PropertyToID("_GhostDispersal");
        private static readonly int ID_ChromaticDistortion = Shader.PropertyToID("_ChromaticDistortion");
        private static readonly int ID_GhostThresholdBoost = Shader.PropertyToID("_GhostThresholdBoost");
        private static readonly int ID_GhostSize = Shader.PropertyToID("_GhostSize");
        private static readonly int ID_GhostAspect = Shader.PropertyToID("_GhostAspect");
        private static readonly int ID_GhostBlades = Shader.PropertyToID("_GhostBlades");
        private static readonly int ID_GhostRing = Shader.PropertyToID("_GhostRing");
        private static readonly int ID_GhostCrispness = Shader.PropertyToID("_GhostCrispness");
        private static readonly int ID_HaloIntensity = Shader.PropertyToID("_HaloIntensity");
        private static readonly int ID_HaloRadius = Shader.PropertyToID("_HaloRadius");
        private static readonly int ID_Intensity = Shader.PropertyToID("_Intensity");

        private static readonly int ID_SunCoreTex = Shader.PropertyToID("_SunCoreTex");
        private static readonly int ID_SunExtinctionTex = Shader.PropertyToID("_SunExtinctionTex");
        private static readonly int ID_SunCorePosScale = Shader.PropertyToID("_SunCorePosScale");
        private static readonly int ID_SunSpikesParams = Shader.PropertyToID("_SunSpikesParams");
        private static readonly int ID_SunCoreColor = Shader.PropertyToID("_SunCoreColor");
        /// <summary>
        /// Unlike the others this name has no leading underscore; it is set on the sun entries' own
        /// materials through the property block, not on _material.
        /// </summary>
        private static readonly int ID_FlareColor = Shader.PropertyToID("flareColor");

        private static readonly int ID_AdaptedExposureTex = Shader.PropertyToID("_AdaptedExposureTex");

        private static readonly int ID_StreakRightTex = Shader.PropertyToID("_StreakRightTex");
        private static readonly int ID_StreakLeftTex = Shader.PropertyToID("_StreakLeftTex");
        private static readonly int ID_GhostTex = Shader.PropertyToID("_GhostTex");
        private static readonly int ID_TileColTex = Shader.PropertyToID("_TileColTex");
        private static readonly int ID_TileUVTex = Shader.PropertyToID("_TileUVTex");
        private static readonly int ID_PeakColTex = Shader.PropertyToID("_PeakColTex");
        private static readonly int ID_PeakUVTex = Shader.PropertyToID("_PeakUVTex");

        /// <summary>
        /// IDs for temporary render targets; each is allocated and released inside a command
        /// buffer, so its contents are valid only while that buffer runs.
        /// </summary>
        private static readonly int RT_SunCapture = Shader.PropertyToID("_PLF_SunCapture");
        private static readonly int RT_SceneCopy = Shader.PropertyToID("_PLF_SceneCopy");
        private static readonly int RT_Lum64 = Shader.PropertyToID("_PLF_Lum64");
        private static readonly int RT_Lum16 = Shader.PropertyToID("_PLF_Lum16");
        private static readonly int RT_Lum4 = Shader.PropertyToID("_PLF_Lum4");
        private static readonly int RT_Lum1 = Shader.PropertyToID("_PLF_Lum1");
        private static readonly int RT_AdaptTemp = Shader.PropertyToID("_PLF_AdaptTemp");

        private static readonly int RT_FlareHalf = Shader.PropertyToID("_PLF_FlareHalf");
        private static readonly int RT_Ping = Shader.PropertyToID("_PLF_Ping");
        private static readonly int RT_StreakR = Shader.PropertyToID("_PLF_StreakR");
        private static readonly int RT_StreakL = Shader.PropertyToID("_PLF_StreakL");
        private static readonly int RT_GhostD1 = Shader.PropertyToID("_PLF_GhostD1");
        private static readonly int RT_GhostD2 = Shader.PropertyToID("_PLF_GhostD2");
        private static readonly int RT_GhostD3 = Shader.PropertyToID("_PLF_GhostD3");
        private static readonly int RT_GhostD4 = Shader.PropertyToID("_PLF_GhostD4");
        private static readonly int RT_GhostGrid = Shader.PropertyToID("_PLF_GhostGrid");
        private static readonly int RT_TileCol = Shader.PropertyToID("_PLF_TileCol");
        private static readonly int RT_TileUV = Shader.PropertyToID("_PLF_TileUV");
        private static readonly int RT_PeakCol = Shader.PropertyToID("_PLF_PeakCol");
        private static readonly int RT_PeakUV = Shader.PropertyToID("_PLF_PeakUV");
        private static readonly int RT_Ghosts = Shader.PropertyToID("_PLF_Ghosts");

        /// <summary>
        /// Can be called more than once: the old material is destroyed and replaced while the
        /// command buffers and persistent texture are kept, so the buffer names stay as chosen on
        /// the first call.
        /// </summary>
        public void Initialize(ProceduralLensFlareController controller, Shader shader, bool isPlanetariumCam)
        {
            // GetComponent gives null when no Camera is on this object, and OnPreRender then
            // returns early every frame.
            _controller = controller; _camera = GetComponent<Camera>(); _isPlanetariumCam = isPlanetariumCam;

            if (_material != null) Destroy(_material);
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Seeds the sun-core properties with fixed values so the material never reads them
            // unset.
            _material.SetTexture(ID_SunExtinctionTex, Texture2D.whiteTexture);
            _material.SetVector(ID_SunCorePosScale, new Vector4(0.5f, 0.5f, 1f, 1f));
            _material.SetVector(ID_SunSpikesParams, new Vector4(1f, 1f, 0f, 0f));
            _material.SetVector(ID_SunCoreColor, new Vector4(1.55f, 1.55f, 1.55f, 1f));

            if (_adaptedExposureRT == null)
            {
                // Point filtering and clamping make the single texel sample exactly;
                // HideAndDontSave keeps it out of scene saving, which is why OnDestroy releases
                // and destroys it explicitly.
                _adaptedExposureRT = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBFloat) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                _adaptedExposureRT.Create();
            }

            if (_cmd == null) _cmd = new CommandBuffer { name = isPlanetariumCam ? "ProceduralLensFlares_Map" : "ProceduralLensFlares_Flight" };
            if (_sunCmd == null) _sunCmd = new CommandBuffer { name = isPlanetariumCam ? "ProceduralLensFlares_SunMap" : "ProceduralLensFlares_SunFlight" };

            // Forces the next OnPreRender to rebuild _cmd against the new material.
            _lastWidth = -1;
        }

        private void OnPreRender()
        {
            // Returns until Initialize has run and whenever the controller or camera is gone.
            if (_controller == null || _camera == null || _material == null || _cmd == null || _sunCmd == null) return;

            int width = _camera.pixelWidth, height = _camera.pixelHeight;
            // A zero-sized camera would give infinite texel sizes below.
            if (width <= 0 || height <= 0) return;

            CameraAllowHDR = _camera.allowHDR;

            // All lens work needs HDR; the sun override only needs isActive, so it can run while
            // the main effect is off.
            bool isActive = IsCameraActive && _controller.HasTUFX && CameraAllowHDR;
            bool flaresEnabled = isActive && _controller.EffectEnabled;
            bool desiredSun = isActive && _controller.OverrideScattererSunflare && _controller.WorldPolisher != null;
            // Handled every frame, independent of the needsRebuild check below.
            UpdateAdditiveSunCommandBuffer(width, height, desiredSun);

            // Quarter-resolution size clamped to at least 1; for 1920x1080 it is 480x270, giving
            // _QuarterTexelSize = (1/480, 1/270, 480, 270).
            int g64_w = Mathf.Max(1, width / 4), g64_h = Mathf.Max(1, height / 4);
            _material.SetVector(ID_CameraTexelSize, new Vector4(1f / width, 1f / height, width, height));
            _material.SetVector(ID_QuarterTexelSize, new Vector4(1f / g64_w, 1f / g64_h, g64_w, g64_h));
            // Unscaled time ignores the game's time scale; the clamp keeps a long stall from
            // feeding more than 0.25 s, and a zero delta becomes 0.0001.
            _material.SetFloat(ID_DeltaTime, Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.25f));

            _material.SetFloat(ID_Threshold, _controller.Threshold);
            _material.SetFloat(ID_SoftKnee, _controller.SoftKnee);
            _material.SetFloat(ID_MaxLuminance, _controller.MaxLuminance);
            _material.SetFloat(ID_AutoAdaptStrength, _controller.AutoAdaptStrength);
            _material.SetFloat(ID_AdaptResponse, _controller.AdaptResponse);
            _material.SetFloat(ID_AdaptSpeedUp, _controller.AdaptSpeedUp);
            _material.SetFloat(ID_AdaptSpeedDown, _controller.AdaptSpeedDown);
            _material.SetFloat(ID_MinAutoThreshold, _controller.MinAutoThreshold);
            _material.SetFloat(ID_MaxAutoThreshold, _controller.MaxAutoThreshold);
            _material.SetFloat(ID_ReferenceLuminance, _controller.ReferenceLuminance);
            _material.SetFloat(ID_SpaceCoverageFloor, _controller.SpaceCoverageFloor);

            // The angle in degrees becomes a unit direction; 90 degrees gives (cos, sin) = (0, 1),
            // a vertical axis.
            float axisRad = _controller.StreakAngle * Mathf.Deg2Rad;
            _material.SetVector(ID_StreakAxis, new Vector4(Mathf.Cos(axisRad), Mathf.Sin(axisRad), 0f, 0f));
            _material.SetFloat(ID_StreakDecay, _controller.StreakDecay);
            _material.SetFloat(ID_StreakSpread, _controller.StreakSpread);
            _material.SetFloat(ID_StreakChromatic, _controller.StreakChromatic);
            _material.SetFloat(ID_StreakIntensity, _controller.StreakIntensity);
            _material.SetColor(ID_StreakTint, _controller.StreakTint);

            _material.SetFloat(ID_GhostIntensity, _controller.GhostIntensity);
            _material.SetFloat(ID_GhostDispersal, _controller.GhostDispersal);
            _material.SetFloat(ID_ChromaticDistortion, _controller.ChromaticDistortion);
            _material.SetFloat(ID_GhostThresholdBoost, _controller.GhostThresholdBoost);
            _material.SetFloat(ID_GhostSize, _controller.GhostSize);
            _material.SetFloat(ID_GhostAspect, _controller.GhostAspect);
            _material.SetFloat(ID_GhostBlades, _controller.GhostBlades);
            _material.SetFloat(ID_GhostRing, _controller.GhostRing);
            _material.SetFloat(ID_GhostCrispness, _controller.GhostCrispness);

            _material.SetFloat(ID_HaloIntensity, _controller.HaloIntensity);
            _material.SetFloat(ID_HaloRadius, _controller.HaloRadius);
            _material.SetFloat(ID_Intensity, _controller.MasterIntensity);

            // Target event and debug mode change the buffer's structure, so they are compared
            // below rather than pushed as material values.
            CameraEvent targetEvent = _controller.GetTargetCameraEvent(_isPlanetariumCam);
            int debugMode = _controller.DebugMode;

            // The last term re-registers after OnDisable removed the buffer while every remembered
            // value still matches.
            bool needsRebuild = width != _lastWidth || height != _lastHeight || debugMode != _lastDebugMode || flaresEnabled != _lastFlaresEnabled || targetEvent != _registeredEvent || (flaresEnabled && !_isRegistered);

            if (needsRebuild) RebuildCommandBuffer(width, height, flaresEnabled, debugMode, targetEvent);

            // Readbacks are spaced at least 0.1 s apart and never overlap; where async readback is
            // unsupported the public properties keep their defaults.
            if (flaresEnabled && _adaptedExposureRT != null && SystemInfo.supportsAsyncGPUReadback && !_readbackPending && (Time.unscaledTime - _lastReadbackTime) > 0.1f)
            {
                _readbackPending = true;
                _lastReadbackTime = Time.unscaledTime;
                // Reads mip 0 of the 1x1 texture; the callback arrives on a later frame.
                AsyncGPUReadback.Request(_adaptedExposureRT, 0, OnExposureReadback);
            }
        }

        /// <summary>
        /// Always runs at AfterForwardAlpha, independent of the event chosen for _cmd.
        /// </summary>
        private void UpdateAdditiveSunCommandBuffer(int w, int h, bool desiredSun)
        {
            _sunCmd.Clear();
            // When the sun override is off, the cleared buffer is unregistered so nothing is
            // drawn.
            if (!desiredSun) { if (_isSunRegistered) { _camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _sunCmd); _isSunRegistered = false; } return; }

            _sunEntries.Clear();
            _controller.WorldPolisher.FillActiveSunDrawEntries(_sunEntries, out var flareTex, out var spikesTex, out var ghostTex);
            // With no entries or a missing texture the cleared buffer stays registered if it was,
            // and simply draws nothing this frame.
            if (_sunEntries.Count == 0 || flareTex == null || spikesTex == null || ghostTex == null) return;

            if (!_isSunRegistered) { _camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _sunCmd); _isSunRegistered = true; }

            var sceneCurrent = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
            // Full-resolution HDR capture cleared to transparent black, colour only, so only what
            // the entries draw reaches the composite.
            _sunCmd.GetTemporaryRT(RT_SunCapture, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            _sunCmd.SetRenderTarget(RT_SunCapture);
            _sunCmd.ClearRenderTarget(false, true, Color.clear);

            for (int i = 0; i < _sunEntries.Count; i++)
            {
                var e = _sunEntries[i];
                // Entries missing a material or mesh are skipped without stopping the others.
                if (e.Mat == null || e.ScreenMesh == null) continue;
                // The shared block is cleared per entry so textures from one entry do not carry
                // into the next; only non-empty property names are set.
                _sunMPB.Clear();
                if (!string.IsNullOrEmpty(e.FlareProp)) _sunMPB.SetTexture(e.FlareProp, flareTex);
                if (!string.IsNullOrEmpty(e.SpikesProp)) _sunMPB.SetTexture(e.SpikesProp, spikesTex);
                if (!string.IsNullOrEmpty(e.Ghost1Prop)) _sunMPB.SetTexture(e.Ghost1Prop, ghostTex);
                if (!string.IsNullOrEmpty(e.Ghost2Prop)) _sunMPB.SetTexture(e.Ghost2Prop, ghostTex);
                if (!string.IsNullOrEmpty(e.Ghost3Prop)) _sunMPB.SetTexture(e.Ghost3Prop, ghostTex);
                // Keeps the entry's original alpha while forcing the RGB of flareColor to white.
                if (e.HasFlareColor) _sunMPB.SetVector(ID_FlareColor, new Vector4(1f, 1f, 1f, e.OrigFlareColor.w));
                // Identity matrix, submesh 0 and shader pass -1, which draws every pass of the
                // entry's material.
                _sunCmd.DrawMesh(e.ScreenMesh, Matrix4x4.identity, e.Mat, 0, -1, _sunMPB);
            }

            // The capture is exposed globally as _SunCoreTex and then blitted onto the camera
            // target through pass 16; the render target is restored to the camera before the
            // temporary is released.
            _sunCmd.SetGlobalTexture(ID_SunCoreTex, RT_SunCapture);
            _sunCmd.Blit(RT_SunCapture, sceneCurrent, _material, 16);
            _sunCmd.SetRenderTarget(sceneCurrent);
            _sunCmd.ReleaseTemporaryRT(RT_SunCapture);
        }

        /// <summary>
        /// Runs on the main thread after the GPU finishes; pending is cleared first so a failed
        /// request still allows the next one.
        /// </summary>
        private void OnExposureReadback(AsyncGPUReadbackRequest req)
        {
            _readbackPending = false;
            if (req.hasError) return;
            // Read as Vector4 because the texture is ARGBFloat, four 32-bit floats per texel.
            var data = req.GetData<Vector4>(0);
            if (data.Length > 0)
            {
                AdaptedLuminance = data[0].x;
                EffectiveThreshold = data[0].y;
                LitCoverage = data[0].z;
            }
        }

        /// <summary>
        /// Always unregisters and clears first, then records the new state, so a disabled effect
        /// leaves _cmd empty and unregistered while the remembered values stop rebuilds on later
        /// frames.
        /// </summary>
        private void RebuildCommandBuffer(int w, int h, bool flaresEnabled, int debugMode, CameraEvent targetEvent)
        {
            if (_isRegistered) { _camera.RemoveCommandBuffer(_registeredEvent, _cmd); _isRegistered = false; }
            _cmd.Clear(); _lastWidth = w; _lastHeight = h; _lastDebugMode = debugMode; _lastFlaresEnabled = flaresEnabled; _registeredEvent = targetEvent;

            if (!flaresEnabled) return;

            var sceneCurrent = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);

            // Reduction chain with fixed sizes independent of the screen: 64x64, 16x16, 4x4, then
            // a single texel, a quarter per axis each step, using pass 0 first and pass 1
            // thereafter.
            _cmd.GetTemporaryRT(RT_Lum64, 64, 64, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
            _cmd.GetTemporaryRT(RT_Lum16, 16, 16, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
            _cmd.GetTemporaryRT(RT_Lum4, 4, 4, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBFloat);
            _cmd.GetTemporaryRT(RT_Lum1, 1, 1, 0, FilterMode.Point, RenderTextureFormat.ARGBFloat);
            _cmd.GetTemporaryRT(RT_AdaptTemp, 1, 1, 0, FilterMode.Point, RenderTextureFormat.ARGBFloat);

            _cmd.Blit(sceneCurrent, RT_Lum64, _material, 0);
            _cmd.Blit(RT_Lum64, RT_Lum16, _material, 1);
            _cmd.Blit(RT_Lum16, RT_Lum4, _material, 1);
            _cmd.Blit(RT_Lum4, RT_Lum1, _material, 1);

            // Bound before pass 2 so that pass can see the persistent texel from the last run; the
            // result goes to a temporary because a blit should not read and write one target, then
            // is copied back with a plain blit.
            _cmd.SetGlobalTexture(ID_AdaptedExposureTex, _adaptedExposureRT);
            _cmd.Blit(RT_Lum1, RT_AdaptTemp, _material, 2);
            _cmd.Blit(RT_AdaptTemp, _adaptedExposureRT);
            _cmd.SetGlobalTexture(ID_AdaptedExposureTex, _adaptedExposureRT);

            // All reduction temporaries are freed before the flare branch allocates its own.
            _cmd.ReleaseTemporaryRT(RT_Lum64); _cmd.ReleaseTemporaryRT(RT_Lum16); _cmd.ReleaseTemporaryRT(RT_Lum4); _cmd.ReleaseTemporaryRT(RT_Lum1); _cmd.ReleaseTemporaryRT(RT_AdaptTemp);

            // Debug mode 2 skips streaks and ghosts; the scene is copied first so pass 14 reads a
            // separate texture while writing the camera target.
            if (debugMode == 2)
            {
                _cmd.GetTemporaryRT(RT_SceneCopy, w, h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.Blit(sceneCurrent, RT_SceneCopy);
                _cmd.Blit(RT_SceneCopy, sceneCurrent, _material, 14);
                _cmd.ReleaseTemporaryRT(RT_SceneCopy);
            }
            else
            {
                // For 1920x1080 these are half 960x540, quarter 480x270, then 240x135, 120x67 and
                // 60x33; Mathf.Max keeps tiny cameras at least 1 pixel.
                int half_w = Mathf.Max(1, w / 2), half_h = Mathf.Max(1, h / 2);
                int st_w = Mathf.Max(1, w / 4), st_h = Mathf.Max(1, h / 4);
                int gh1_w = Mathf.Max(1, w / 8), gh1_h = Mathf.Max(1, h / 8);
                int gh2_w = Mathf.Max(1, w / 16), gh2_h = Mathf.Max(1, h / 16);
                int gh3_w = Mathf.Max(1, w / 32), gh3_h = Mathf.Max(1, h / 32);

                _cmd.GetTemporaryRT(RT_FlareHalf, half_w, half_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_Ping, st_w, st_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_StreakR, st_w, st_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_StreakL, st_w, st_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);

                // Pass 3 fills the half-size source shared by both streak chains and the ghost
                // chain, so RT_FlareHalf stays alive until the ghost downsampling has read it.
                _cmd.Blit(sceneCurrent, RT_FlareHalf, _material, 3);
                // Four pass-4 blits ping-pong between RT_Ping and RT_StreakR with stride 1, 4, 16,
                // 64, each four times the last, so the final write lands in RT_StreakR; the same
                // sequence with direction -1 below fills RT_StreakL.
                _cmd.SetGlobalFloat(ID_StreakDirection, 1f);
                _cmd.SetGlobalFloat(ID_StreakStride, 1f);
                _cmd.Blit(RT_FlareHalf, RT_Ping, _material, 4);
                _cmd.SetGlobalFloat(ID_StreakStride, 4f);
                _cmd.Blit(RT_Ping, RT_StreakR, _material, 4);
                _cmd.SetGlobalFloat(ID_StreakStride, 16f);
                _cmd.Blit(RT_StreakR, RT_Ping, _material, 4);
                _cmd.SetGlobalFloat(ID_StreakStride, 64f);
                _cmd.Blit(RT_Ping, RT_StreakR, _material, 4);

                _cmd.SetGlobalFloat(ID_StreakDirection, -1f);
                _cmd.SetGlobalFloat(ID_StreakStride, 1f);
                _cmd.Blit(RT_FlareHalf, RT_Ping, _material, 4);
                _cmd.SetGlobalFloat(ID_StreakStride, 4f);
                _cmd.Blit(RT_Ping, RT_StreakL, _material, 4);
                _cmd.SetGlobalFloat(ID_StreakStride, 16f);
                _cmd.Blit(RT_StreakL, RT_Ping, _material, 4);
                _cmd.SetGlobalFloat(ID_StreakStride, 64f);
                _cmd.Blit(RT_Ping, RT_StreakL, _material, 4);

                // RT_Ping is needed only by the two streak chains.
                _cmd.ReleaseTemporaryRT(RT_Ping);

                // The ghost chain goes from quarter size down to one thirty-second per axis, then
                // pass 7 writes a fixed 48x32 grid regardless of screen size.
                _cmd.GetTemporaryRT(RT_GhostD1, st_w, st_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_GhostD2, gh1_w, gh1_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_GhostD3, gh2_w, gh2_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_GhostD4, gh3_w, gh3_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
                _cmd.GetTemporaryRT(RT_GhostGrid, 48, 32, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);

                _cmd.Blit(RT_FlareHalf, RT_GhostD1, _material, 5);
                _cmd.Blit(RT_GhostD1, RT_GhostD2, _material, 6);
                _cmd.Blit(RT_GhostD2, RT_GhostD3, _material, 6);
                _cmd.Blit(RT_GhostD3, RT_GhostD4, _material, 6);
                _cmd.Blit(RT_GhostD4, RT_GhostGrid, _material, 7);

                _cmd.ReleaseTemporaryRT(RT_FlareHalf); _cmd.ReleaseTemporaryRT(RT_GhostD1); _cmd.ReleaseTemporaryRT(RT_GhostD2); _cmd.ReleaseTemporaryRT(RT_GhostD3); _cmd.ReleaseTemporaryRT(RT_GhostD4);

                // The 6x4 targets are one eighth of the 48x32 grid per axis; point filtering keeps
                // each texel separate.
                _cmd.GetTemporaryRT(RT_TileCol, 6, 4, 0, FilterMode.Point, RenderTextureFormat.ARGBFloat);
                _cmd.GetTemporaryRT(RT_TileUV, 6, 4, 0, FilterMode.Point, RenderTextureFormat.ARGBFloat);
                _cmd.GetTemporaryRT(RT_PeakCol, 6, 4, 0, FilterMode.Point, RenderTextureFormat.ARGBFloat);
                _cmd.GetTemporaryRT(RT_PeakUV, 6, 4, 0, FilterMode.Point, RenderTextureFormat.ARGBFloat);
                _cmd.GetTemporaryRT(RT_Ghosts, half_w, half_h, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);

                _cmd.Blit(RT_GhostGrid, RT_TileCol, _material, 8);
                _cmd.Blit(RT_GhostGrid, RT_TileUV, _material, 9);
                _cmd.ReleaseTemporaryRT(RT_GhostGrid);

                // Tile textures are bound globally before passes 10 and 11 run, so those passes
                // can read both, not only their blit source.
                _cmd.SetGlobalTexture(ID_TileColTex, RT_TileCol);
                _cmd.SetGlobalTexture(ID_TileUVTex, RT_TileUV);

                _cmd.Blit(RT_TileCol, RT_PeakCol, _material, 10);
                _cmd.Blit(RT_TileUV, RT_PeakUV, _material, 11);
                _cmd.SetGlobalTexture(ID_PeakColTex, RT_PeakCol);
                _cmd.SetGlobalTexture(ID_PeakUVTex, RT_PeakUV);

                // Pass 12 fills the half-size RT_Ghosts; its blit source is RT_PeakCol, but both
                // peak textures are also bound globally.
                _cmd.Blit(RT_PeakCol, RT_Ghosts, _material, 12);
                _cmd.ReleaseTemporaryRT(RT_TileCol); _cmd.ReleaseTemporaryRT(RT_TileUV); _cmd.ReleaseTemporaryRT(RT_PeakCol); _cmd.ReleaseTemporaryRT(RT_PeakUV);

                _cmd.SetGlobalTexture(ID_StreakRightTex, RT_StreakR);
                _cmd.SetGlobalTexture(ID_StreakLeftTex, RT_StreakL);
                _cmd.SetGlobalTexture(ID_GhostTex, RT_Ghosts);

                // Debug mode 1 swaps pass 15 in for the normal composite pass 13; both see the
                // streak and ghost textures bound just above and write the camera target.
                int compositePass = debugMode == 1 ? 15 : 13;
                _cmd.Blit(RT_Ghosts, sceneCurrent, _material, compositePass);

                _cmd.ReleaseTemporaryRT(RT_StreakR); _cmd.ReleaseTemporaryRT(RT_StreakL); _cmd.ReleaseTemporaryRT(RT_Ghosts);
            }

            // Registered only after all commands are recorded; the disabled path returned earlier
            // without registering.
            _camera.AddCommandBuffer(targetEvent, _cmd);
            _isRegistered = true;
        }

        /// <summary>
        /// Removes each buffer from the event it was registered at but keeps the objects, so the
        /// next OnPreRender can re-register them.
        /// </summary>
        private void OnDisable()
        {
            if (_camera != null)
            {
                if (_cmd != null && _isRegistered) { _camera.RemoveCommandBuffer(_registeredEvent, _cmd); _isRegistered = false; }
                if (_sunCmd != null && _isSunRegistered) { _camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _sunCmd); _isSunRegistered = false; }
            }
        }

        /// <summary>
        /// Calls OnDisable first so buffers are unregistered before being released; the material
        /// and texture use HideAndDontSave and so are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            OnDisable();
            if (_cmd != null) { _cmd.Release(); _cmd = null; }
            if (_sunCmd != null) { _sunCmd.Release(); _sunCmd = null; }
            if (_adaptedExposureRT != null) { _adaptedExposureRT.Release(); Destroy(_adaptedExposureRT); _adaptedExposureRT = null; }
            if (_material != null) { Destroy(_material); _material = null; }
        }
    }
}
