/*
 * Tracks light-bearing parts and EVA kerbals on loaded vessels, hides flare-style renderers, Light
 * flares and LensFlare components on them, and writes HDR emissive colors to their lens and
 * helmet-lamp materials in step with the live light state. Initialize subscribes game events and
 * runs a first scan. Update reruns RescanLoadedVessels once 1.5 seconds have passed since the last
 * scan, or sooner after an event resets the timer. Each scan prunes dead hooks and registers or
 * refreshes entries in two dictionaries keyed by part instance ID. LateUpdate then reads the
 * controller's settings and applies or undoes overrides through one shared MaterialPropertyBlock,
 * using original states saved in the hook records to restore them when a setting is turned off, a
 * hook is pruned, or the component is destroyed. Helmet slots can own cloned additive materials,
 * which are destroyed when their hook or renderer goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ProceduralLensFlares
{
    #region VesselLightingPolisher
    // ====================================================================================
    // VESSEL LIGHTING POLISHER
    // - Continuously hooks current and future vessel/part light components.
    // - Suppresses Waterfall Billboard, Cone, and Light.flare effects only on registered
    //   authentic vessel/EVA light parts, bypassing all ambient FX/particles/projectiles.
    // - Overhauls compiled visual lens/billboard HDR materials on vessel lights via MPB
    //   so they read visually bright in flight while strictly tracking physical ModuleLight
    //   on/off, spotlight cast-light, and blink states.
    // - Boosts EVA helmet head/lamp flare+lens materials dynamically ONLY while spotlight
    //   (cast-light) headlamps are switched on, preserving performance via shared MPBs.
    // ====================================================================================
    public class VesselLightingPolisher : MonoBehaviour
    {
        /// <summary>
        /// Supplies the on/off settings and boost values read every frame; Update and LateUpdate
        /// return early until Initialize has set it.
        /// </summary>
        private ProceduralLensFlareController _controller;

        // Throttled rescan interval (seconds).
        private float _lastScanTime = -10f;

        /// <summary>
        /// One block reused for every renderer. Each use first calls GetPropertyBlock, which
        /// replaces the block's contents with that renderer's current properties, so values written
        /// for one renderer are not carried over to the next.
        /// </summary>
        private readonly MaterialPropertyBlock _sharedMPB = new MaterialPropertyBlock();

        /// <summary>
        /// Property IDs are resolved once, so the per-frame SetColor and SetFloat calls do not look
        /// up shader property names by string.
        /// </summary>
        private static readonly int ID_EmissiveColor = Shader.PropertyToID("_EmissiveColor");
        private static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int ID_TintColor = Shader.PropertyToID("_TintColor");
        private static readonly int ID_Color = Shader.PropertyToID("_Color");
        private static readonly int ID_Brightness = Shader.PropertyToID("_Brightness");
        private static readonly int ID_StartTint = Shader.PropertyToID("_StartTint");
        private static readonly int ID_EndTint = Shader.PropertyToID("_EndTint");

        // Cached ModuleLight reflection handles (private fields on ModuleLight).
        private static bool _reflectionInitialized = false;
        /// <summary>
        /// Each handle stays null if ModuleLight or ModuleColorChanger has no field of that name.
        /// Every reader checks for null first: castLight then counts as true, the blink check is
        /// skipped, and the reflection-based lens and color-changer lookups find nothing.
        /// </summary>
        private static FieldInfo _fiML_CastLight = null;
        private static FieldInfo _fiML_IsBlinking = null;
        private static FieldInfo _fiML_BlinkState = null;
        private static FieldInfo _fiML_LightMeshRenderer = null;
        private static FieldInfo _fiMCC_Renderers = null;

        #region Hook Data Structures

        /// <summary>
        /// Records a Waterfall-shader renderer that is hidden while suppression is on. OrigEnabled
        /// is captured when the renderer is first registered, and WasSuppressed marks that a
        /// restore is owed when suppression is switched off.
        /// </summary>
        private class WaterfallFlareRef
        {
            public Renderer Renderer;
            public bool OrigEnabled;
            public bool WasSuppressed;
        }

        /// <summary>
        /// Each record covers one of three kinds, depending on which field registration filled in:
        /// a Light with its flare asset, a LensFlare component with its enabled flag, or a flare
        /// renderer with its enabled flag. The other fields stay null, and the suppress and restore
        /// code checks each kind separately.
        /// </summary>
        private class StockLightFlareRef
        {
            public Light LightComp;
            public Flare OrigFlare;
            public LensFlare LensFlareComp;
            public bool OrigLensFlareEnabled;

            public Renderer FlareRenderer;
            public bool OrigRendererEnabled;

            public bool WasSuppressed;
        }

        /// <summary>
        /// Lights and RefIntensities are parallel lists: RefIntensities[i] is the baseline used to
        /// normalize the live intensity of Lights[i]. WasEmissiveApplied is true while the lens
        /// renderers carry an override block, so the block is cleared once when the light goes dark
        /// or the overhaul is switched off.
        /// </summary>
        private class LightPartHook
        {
            public Part Part;
            public ModuleLight ModuleLight;
            public List<Light> Lights = new List<Light>();
            public List<float> RefIntensities = new List<float>(); // Reference prefab baseline intensities per light!
            public List<Renderer> LensRenderers = new List<Renderer>();
            public List<WaterfallFlareRef> WaterfallFlares = new List<WaterfallFlareRef>();
            public List<StockLightFlareRef> StockFlares = new List<StockLightFlareRef>();
            public bool WasEmissiveApplied;
        }

        /// <summary>
        /// One material slot on a helmet renderer. MaterialIndex selects the per-material property
        /// block when IsMultiMaterial is true. When UsesClonedAdditiveMat is true, the renderer's
        /// sharedMaterials are swapped between OrigSharedMats and ClonedSharedMats instead, and
        /// ClonedMat belongs to this class and must be destroyed explicitly.
        /// </summary>
        private class EVALampMatRef
        {
            public Renderer Renderer;
            public int MaterialIndex;
            public bool IsMultiMaterial;
            public bool IsSpriteShader;
            public bool UsesClonedAdditiveMat;
            public Material[] OrigSharedMats;
            public Material[] ClonedSharedMats;
            public Material ClonedMat;
            public bool WasApplied;
        }

        /// <summary>
        /// SpotLights holds the lights whose on-state gates the boost, and LampMaterials holds the
        /// material slots the boost is written to.
        /// </summary>
        private class EVAHelmetHook
        {
            public Part Part;
            public KerbalEVA KerbalEVA;
            public List<Light> SpotLights = new List<Light>();
            public List<EVALampMatRef> LampMaterials = new List<EVALampMatRef>();
        }

        /// <summary>
        /// Both maps are keyed by Part.GetInstanceID(). During a scan, a part with KerbalEVA goes
        /// to _evaHooks and is not checked for ModuleLight.
        /// </summary>
        private readonly Dictionary<int, LightPartHook> _lightHooks = new Dictionary<int, LightPartHook>();
        private readonly Dictionary<int, EVAHelmetHook> _evaHooks = new Dictionary<int, EVAHelmetHook>();

        public int HookedLightPartCount => _lightHooks.Count;
        /// <summary>
        /// Totals summed over every light hook by RecountStats; they go stale between recounts.
        /// </summary>
        public int HookedWaterfallFlareCount { get; private set; } = 0;
        public int HookedStockFlareCount { get; private set; } = 0;
        public int HookedEVACount => _evaHooks.Count;

        #endregion

        /// <summary>
        /// Must run before anything else happens: it sets the controller that gates Update and
        /// LateUpdate, fills the reflection cache, and subscribes the handlers that OnDestroy later
        /// removes.
        /// </summary>
        public void Initialize(ProceduralLensFlareController controller)
        {
            _controller = controller;
            InitReflectionCache();

            // Core KSP event hooks
            GameEvents.onFlightReady.Add(OnSceneEvent);
            // Vessel events only reset the scan timer, so a burst of events in one frame leads to
            // a single rescan on the next Update.
            GameEvents.onVesselCreate.Add(OnVesselEvent);
            GameEvents.onVesselLoaded.Add(OnVesselEvent);
            GameEvents.onVesselWasModified.Add(OnVesselEvent);
            GameEvents.onVesselChange.Add(OnVesselEvent);
            // Part death is handled at once rather than waiting for the next scan to prune the
            // hook.
            GameEvents.onPartDie.Add(OnPartDie);

            // Initial scan
            RescanLoadedVessels();
        }

        /// <summary>
        /// Static and guarded by a flag, so the reflection lookups run once for all instances. The
        /// flags match both public and non-public instance fields, so a lookup succeeds whatever
        /// the field's access level.
        /// </summary>
        private static void InitReflectionCache()
        {
            if (_reflectionInitialized) return;
            _reflectionInitialized = true;

            Type tML = typeof(ModuleLight);
            _fiML_CastLight = tML.GetField("castLight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _fiML_IsBlinking = tML.GetField("isBlinking", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _fiML_BlinkState = tML.GetField("blinkState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _fiML_LightMeshRenderer = tML.GetField("lightMeshRenderer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            Type tMCC = typeof(ModuleColorChanger);
            _fiMCC_Renderers = tMCC.GetField("renderers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Scans straight away when flight becomes ready, instead of waiting for the timer.
        /// </summary>
        private void OnSceneEvent()
        {
            RescanLoadedVessels();
        }

        private void OnVesselEvent(Vessel v)
        {
            _lastScanTime = -10f; // Force full scan on next Update
        }

        /// <summary>
        /// EVA hooks restore their helmet materials and destroy their clones before removal; light
        /// hooks are removed and the flare totals recounted.
        /// </summary>
        private void OnPartDie(Part p)
        {
            if (p == null) return;
            int id = p.GetInstanceID();

            if (_lightHooks.TryGetValue(id, out LightPartHook lh))
            {
                _lightHooks.Remove(id);
                RecountStats();
            }
            if (_evaHooks.TryGetValue(id, out EVAHelmetHook eva))
            {
                RestoreAndDestroyEVAMaterials(eva);
                _evaHooks.Remove(id);
            }
        }

        /// <summary>
        /// Lets other code request a full rescan; -10 guarantees the 1.5-second test in Update
        /// passes on the next frame, because unscaled time is never negative.
        /// </summary>
        public void MarkDirty()
        {
            _lastScanTime = -10f;
        }

        /// <summary>
        /// The timestamp is taken first, so a scan triggered from an event or MarkDirty also
        /// restarts the 1.5-second throttle.
        /// </summary>
        public void RescanLoadedVessels()
        {
            _lastScanTime = Time.unscaledTime;

            // 1. Purge any dead hooks
            PruneDeadHooks();

            // 2. Scan all loaded vessels
            if (FlightGlobals.VesselsLoaded == null)
            {
                // With no loaded vessel list, the totals are still recomputed so they reflect the
                // pruning that just happened.
                RecountStats();
                return;
            }

            for (int v = 0; v < FlightGlobals.VesselsLoaded.Count; v++)
            {
                Vessel vessel = FlightGlobals.VesselsLoaded[v];
                if (vessel == null || vessel.parts == null) continue;

                for (int p = 0; p < vessel.parts.Count; p++)
                {
                    Part part = vessel.parts[p];
                    if (part == null) continue;

                    // The KerbalEVA test comes first and ends with continue, so a kerbal part is
                    // never registered as a light part.
                    KerbalEVA eva = part.FindModuleImplementing<KerbalEVA>();
                    if (eva != null)
                    {
                        RegisterOrRefreshEVAPart(part, eva);
                        continue;
                    }

                    ModuleLight ml = part.FindModuleImplementing<ModuleLight>();
                    if (ml != null)
                    {
                        RegisterOrRefreshLightPart(part, ml);
                    }
                }
            }

            RecountStats();
        }

        /// <summary>
        /// Uses unscaled time, so the throttle keeps running while game time is paused or warped.
        /// </summary>
        private void Update()
        {
            if (_controller == null) return;

            // Throttled full scan timer (1.5 seconds)
            if (Time.unscaledTime - _lastScanTime > 1.5f)
            {
                RescanLoadedVessels();
            }
        }

        // Applied in LateUpdate to prevent KSP's animate/glow update loops from overriding.
        private void LateUpdate()
        {
            // Light parts are processed before EVA helmets; both run every frame, whether or not a
            // scan happened this frame.
            if (_controller == null) return;
            ApplyLightPartOverrides();
            ApplyEVAHelmetOverrides();
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so a hook whose part or module has been
        /// destroyed is caught here. Keys are collected first and removed after the loop, because
        /// removing entries from a Dictionary while enumerating it throws.
        /// </summary>
        private void PruneDeadHooks()
        {
            // Prune Light Parts
            List<int> deadLights = null;
            foreach (var kv in _lightHooks)
            {
                if (kv.Value.Part == null || kv.Value.ModuleLight == null)
                {
                    if (deadLights == null) deadLights = new List<int>();
                    deadLights.Add(kv.Key);
                }
            }
            if (deadLights != null)
            {
                for (int i = 0; i < deadLights.Count; i++) _lightHooks.Remove(deadLights[i]);
            }

            // Prune EVA Parts
            List<int> deadEVAs = null;
            foreach (var kv in _evaHooks)
            {
                if (kv.Value.Part == null || kv.Value.KerbalEVA == null)
                {
                    // Dead EVA hooks have their renderers restored where still alive and their
                    // cloned materials destroyed before the entry is dropped.
                    RestoreAndDestroyEVAMaterials(kv.Value);
                    if (deadEVAs == null) deadEVAs = new List<int>();
                    deadEVAs.Add(kv.Key);
                }
            }
            if (deadEVAs != null)
            {
                for (int i = 0; i < deadEVAs.Count; i++) _evaHooks.Remove(deadEVAs[i]);
            }
        }

        /// <summary>
        /// Runs for every light part on every scan. Lights, reference intensities and
        /// Light/LensFlare records are gathered only when the hook is new or has no lights. Lens
        /// renderers are gathered only when new or empty. Waterfall and stock flare renderers are
        /// rescanned on each call and appended without duplicates. Entries are never removed here,
        /// so lists only grow until the hook is pruned.
        /// </summary>
        private void RegisterOrRefreshLightPart(Part part, ModuleLight ml)
        {
            int id = part.GetInstanceID();
            bool isNew = !_lightHooks.TryGetValue(id, out LightPartHook h);
            if (isNew)
            {
                h = new LightPartHook { Part = part, ModuleLight = ml };
                _lightHooks[id] = h;
            }

            // Parts with ModuleEngines or ModuleEnginesFX skip both renderer-based flare scans
            // below, so their exhaust renderers are not registered. Their Light.flare and
            // LensFlare records are still collected.
            bool isEngineOrThruster = (part.FindModuleImplementing<ModuleEngines>() != null) || (part.FindModuleImplementing<ModuleEnginesFX>() != null);
            
            // Retrieve the exact static ModuleColorChanger visual glass/bulb renderer collection!
            HashSet<int> mccIds = CollectColorChangerRendererIds(part);
            // Crew and command parts get a stricter fallback lens scan, so cabin and window glass
            // on those parts is not taken as a lamp lens.
            bool isCrewPart = part.CrewCapacity > 0 || part.FindModuleImplementing<ModuleCommand>() != null;

            // Ensure Light components are tracked (from child instances, bypassing dynamic prefab count checks)
            if (isNew || h.Lights.Count == 0)
            {
                // Both lists are cleared together to keep them index-aligned.
                h.Lights.Clear();
                h.RefIntensities.Clear();

                // Retrieve reference light baseline intensities from the part prefab
                Light[] prefabLights = null;
                if (part.partInfo != null && part.partInfo.partPrefab != null)
                {
                    // The prefab holds the configured intensities, while a live light may
                    // currently sit at zero because it is switched off or dimmed.
                    prefabLights = part.partInfo.partPrefab.GetComponentsInChildren<Light>(true);
                }

                var partLights = part.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < partLights.Length; i++)
                {
                    Light l = partLights[i];
                    // Directional lights are skipped, so only point, spot and area lights gate the
                    // lens glow.
                    if (l != null && l.type != LightType.Directional)
                    {
                        h.Lights.Add(l);

                        // Extract reference intensity from the prefab or fall back to the live value / 1.0
                        float refIntensity = l.intensity;
                        // Takes the first prefab light with the same GameObject name and an
                        // intensity above 0.05. Example: a live light switched off at intensity 0
                        // whose prefab twin has 2.5 gets a reference of 2.5. With no matching
                        // prefab light and a live value of 0, the fallback below gives 1.0.
                        if (prefabLights != null)
                        {
                            for (int pi = 0; pi < prefabLights.Length; pi++)
                            {
                                if (prefabLights[pi] != null && prefabLights[pi].name == l.name && prefabLights[pi].intensity > 0.05f)
                                {
                                    refIntensity = prefabLights[pi].intensity;
                                    break;
                                }
                            }
                        }
                        if (refIntensity < 0.05f) refIntensity = 1.0f; // Safety fallback
                        h.RefIntensities.Add(refIntensity);

                        // Track authentic stock prefab Light.flare components
                        if (l.flare != null && !ContainsStockLightFlare(h.StockFlares, l))
                        {
                            // The flare asset is captured now, so later suppression can null
                            // Light.flare and restore this exact asset.
                            h.StockFlares.Add(new StockLightFlareRef
                            {
                                LightComp = l,
                                OrigFlare = l.flare
                            });
                        }
                    }
                }

                // Collect unity LensFlare components on the same part to suppress them correctly
                var lensFlares = part.GetComponentsInChildren<LensFlare>(true);
                // Includes inactive LensFlare components; each one's enabled state is recorded
                // when first seen and restored from that value.
                for (int lfi = 0; lfi < lensFlares.Length; lfi++)
                {
                    LensFlare lf = lensFlares[lfi];
                    if (lf != null && !ContainsStockLensFlare(h.StockFlares, lf))
                    {
                        h.StockFlares.Add(new StockLightFlareRef
                        {
                            LensFlareComp = lf,
                            OrigLensFlareEnabled = lf.enabled
                        });
                    }
                }
            }

            // Ensure Waterfall Renderers and Stock Backblast Renderers are tracked (re-collected dynamically to handle staging/finalized construction)
            var allRenderers = part.GetComponentsInChildren<Renderer>(true);

            // Not limited to new hooks, because Waterfall renderers can appear after the part is
            // first registered; duplicates are filtered by reference.
            if (!isEngineOrThruster)
            {
                // Waterfall cone / halo billboards (only on non-engine vessel light parts!)
                for (int i = 0; i < allRenderers.Length; i++)
                {
                    Renderer ren = allRenderers[i];
                    if (ren == null) continue;
                    if (!ContainsWaterfallRenderer(h.WaterfallFlares, ren) && IsWaterfallLightFlareRenderer(ren, part.transform))
                    {
                        h.WaterfallFlares.Add(new WaterfallFlareRef
                        {
                            Renderer = ren,
                            OrigEnabled = ren.enabled
                        });
                    }
                }
            }

            // Ensure Lens Renderers are tracked (from ModuleLight or material scanning)
            if (isNew || h.LensRenderers.Count == 0)
            {
                // Three phases, each tried only if the earlier ones found nothing. Renderers owned
                // by ModuleColorChanger, renderers already tracked as Waterfall flares, and
                // renderers without an emissive material are excluded throughout.
                h.LensRenderers.Clear();

                // Phase 1: ModuleLight's private lightMeshRenderer field
                MeshRenderer dynRen = null;
                if (_fiML_LightMeshRenderer != null)
                {
                    // Reads ModuleLight's own mesh-renderer field via reflection; a value that is
                    // not a MeshRenderer becomes null.
                    dynRen = _fiML_LightMeshRenderer.GetValue(ml) as MeshRenderer;
                }
                if (dynRen != null && !mccIds.Contains(dynRen.GetInstanceID()) && HasEmissiveMaterial(dynRen) && !ContainsWaterfallRenderer(h.WaterfallFlares, dynRen))
                {
                    h.LensRenderers.Add(dynRen);
                }

                // Phase 2: named lensRendererName
                string lensName = ml.lightMeshRendererName ?? "";
                // Case-insensitive substring match on the GameObject name, so several renderers
                // can match one configured name.
                if (h.LensRenderers.Count == 0 && !string.IsNullOrEmpty(lensName))
                {
                    for (int i = 0; i < allRenderers.Length; i++)
                    {
                        Renderer ren = allRenderers[i];
                        if (ren == null) continue;
                        if (mccIds.Contains(ren.GetInstanceID())) continue; // Exclude static system glass shells!
                        if (ContainsWaterfallRenderer(h.WaterfallFlares, ren)) continue;
                        string name = ren.gameObject.name ?? "";
                        if (name.IndexOf(lensName, StringComparison.OrdinalIgnoreCase) >= 0 && HasEmissiveMaterial(ren))
                        {
                            h.LensRenderers.Add(ren);
                        }
                    }
                }

                // Phase 3: Material scan fallback (skip renderers utilizing Waterfall shaders or containing "flare"/"glow"/"glass" meshes)
                if (h.LensRenderers.Count == 0)
                {
                    // Fallback scan over every renderer, skipping any that use a Waterfall shader
                    // even if they were not registered as flares.
                    for (int i = 0; i < allRenderers.Length; i++)
                    {
                        Renderer ren = allRenderers[i];
                        if (ren == null) continue;
                        if (mccIds.Contains(ren.GetInstanceID())) continue; // Exclude static system glass shells!
                        if (ContainsWaterfallRenderer(h.WaterfallFlares, ren)) continue;
                        if (IsAnyWaterfallRenderer(ren)) continue;
                        string name = ren.gameObject.name ?? "";
                        bool hasEmissive = HasEmissiveMaterial(ren);
                        // Names suggesting cabins, windows, interiors or flare and glow effects
                        // are rejected before any emissive test.
                        if (name.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("cabin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("cockpit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("interior", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("crew", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("flare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("halo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("glare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("fx_", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        // On crew or command parts, a renderer must also carry a lamp-like token
                        // in its name. Matching is by substring, so "light" also matches names
                        // such as "spotlight".
                        if (isCrewPart)
                        {
                            if (name.IndexOf("light", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("lamp", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("lens", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("spot", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("bulb", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("beacon", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("strobe", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("headlight", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("flood", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                        }
                        if (hasEmissive)
                        {
                            h.LensRenderers.Add(ren);
                        }
                    }
                }
            }

            // Stock part lamp/backblast Renderer flares (only on NON-engine vessel light parts!)
            if (!isEngineOrThruster)
            {
                // Lens renderers are excluded from the stock flare scan, so the glass being
                // brightened is never also hidden.
                HashSet<int> lensIds = new HashSet<int>();
                for (int i = 0; i < h.LensRenderers.Count; i++)
                {
                    if (h.LensRenderers[i] != null) lensIds.Add(h.LensRenderers[i].GetInstanceID());
                }

                for (int i = 0; i < allRenderers.Length; i++)
                {
                    Renderer ren = allRenderers[i];
                    if (ren == null) continue;
                    int instId = ren.GetInstanceID();

                    if (lensIds.Contains(instId)) continue;
                    if (mccIds.Contains(instId)) continue; // Never strip static clear bulb glass shell!
                    if (ContainsWaterfallRenderer(h.WaterfallFlares, ren)) continue;
                    if (ContainsStockFlareRenderer(h.StockFlares, ren)) continue;

                    // Records store the renderer's enabled state at first sight for later restore.
                    if (IsStockPartLightFlareRenderer(ren, part.transform))
                    {
                        h.StockFlares.Add(new StockLightFlareRef
                        {
                            FlareRenderer = ren,
                            OrigRendererEnabled = ren.enabled
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Renderers driven by ModuleColorChanger are excluded from lens and flare handling.
        /// Returns an empty set when the part has no such module or the reflected field was not
        /// found; values that are not a List&lt;Renderer&gt; are ignored.
        /// </summary>
        private static HashSet<int> CollectColorChangerRendererIds(Part part)
        {
            HashSet<int> ids = new HashSet<int>();
            List<ModuleColorChanger> mccs = part.FindModulesImplementing<ModuleColorChanger>();
            if (mccs == null || mccs.Count == 0) return ids;

            for (int m = 0; m < mccs.Count; m++)
            {
                ModuleColorChanger mcc = mccs[m];
                if (mcc == null || _fiMCC_Renderers == null) continue;
                List<Renderer> rens = _fiMCC_Renderers.GetValue(mcc) as List<Renderer>;
                if (rens != null)
                {
                    for (int r = 0; r < rens.Count; r++)
                    {
                        if (rens[r] != null) ids.Add(rens[r].GetInstanceID());
                    }
                }
            }
            return ids;
        }

        // Returns true if a renderer uses any shader whose name contains "Waterfall"
        private static bool IsAnyWaterfallRenderer(Renderer ren)
        {
            if (ren == null) return false;
            Material[] mats = ren.sharedMaterials;
            if (mats == null) return false;
            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat != null && mat.shader != null)
                {
                    string shName = mat.shader.name ?? "";
                    if (shName.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true for renderers that should be hidden. Renderers with no Waterfall shader
        /// return false, and any material whose Waterfall shader name contains "Billboard" returns
        /// true. For other Waterfall renderers the path relative to the part decides, as traced
        /// below.
        /// </summary>
        private static bool IsWaterfallLightFlareRenderer(Renderer ren, Transform partRoot)
        {
            if (ren == null) return false;
            Material[] mats = ren.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;

            bool hasWaterfallShader = false;
            bool hasBillboardShader = false;

            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat != null && mat.shader != null)
                {
                    string shName = mat.shader.name ?? "";
                    if (shName.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasWaterfallShader = true;
                        if (shName.IndexOf("Billboard", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hasBillboardShader = true;
                        }
                    }
                }
            }

            if (!hasWaterfallShader) return false;
            if (hasBillboardShader) return true; // Always suppress Waterfall Billboard lens flares

            // Non-billboard Waterfall shader: keep genuine cone/beam volumetrics, suppress everything else
            string path = GetRelativePath(ren.transform, partRoot);
            // Example: a path "light/cone_01" matches "cone" and none of the flare tokens, so it
            // is treated as a cone and kept (false). "light/cone_halo" also matches "halo", so it
            // is not a cone and gets suppressed (true).
            bool isConeFlare = ContainsAny(path, "cone", "beam", "volumetric", "shaft") &&
                               !ContainsAny(path, "flare", "glare", "halo", "sprite", "star", "lensflare");
            return !isConeFlare;
        }

        // Decide whether a renderer on a non-engine vessel light part is an authentic stock Backblast/Flare spikes/IFEflare renderer
        private static bool IsStockPartLightFlareRenderer(Renderer ren, Transform partRoot)
        {
            // Particle system renderers are excluded by type name, and Waterfall renderers are
            // left to the Waterfall path above.
            if (ren == null || ren.GetType().Name == "ParticleSystemRenderer") return false;
            if (IsAnyWaterfallRenderer(ren)) return false;

            Material[] mats = ren.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;

            // 1. Strict path/name ambient effect safety check
            string name = ren.gameObject.name ?? "";
            string path = GetRelativePath(ren.transform, partRoot);

            // Names of dust, wheels, struts and similar parts are rejected unless the name also
            // carries a flare token such as "glow".
            if (ContainsAny(name, "dust", "smoke", "spark", "skid", "tire", "wheel", "strut", "piston", "collider", "flag", "decal") &&
                !ContainsAny(name, "flare", "glow", "halo", "glare"))
            {
                return false;
            }

            // 2. Check material shader arrangements (bypass particles and plain opaque housing)
            bool isAdditiveOrParticle = false;
            bool isTranslucentOrUnlit = false;
            bool isEmissive = false;
            bool hasFlareTexture = false;

            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat == null || mat.shader == null) continue;

                string sh = mat.shader.name ?? "";
                Texture tex = SafeGetMainTexture(mat);
                string texName = tex != null ? (tex.name ?? "") : "";

                // Reject smoke/dust particle textures
                if (ContainsAny(texName, "smoke", "dust", "spark")) continue;

                // Check texture names for actual stock light textures
                if (ContainsAny(texName, "flare", "glow", "halo", "glare", "fx_", "star", "corona", "light_fx"))
                {
                    hasFlareTexture = true;
                }

                if (IsEmissiveMaterial(mat))
                {
                    isEmissive = true;
                }

                // Because of the else, a shader name containing both an additive token and
                // "Transparent" counts only as additive or particle.
                if (ContainsAny(sh, "Additive", "Particle", "Flare"))
                {
                    isAdditiveOrParticle = true;
                }
                else if (ContainsAny(sh, "Translucent", "Transparent", "Unlit"))
                {
                    isTranslucentOrUnlit = true;
                }
            }

            // Emissive materials without additive/particle shaders are left alone
            if (isEmissive && !isAdditiveOrParticle) return false;

            // Must be a translucent/additive/unlit material (hollow or emissive exhaust flare spikes/flares)
            if (!isAdditiveOrParticle && !isTranslucentOrUnlit) return false;

            // Path contains explicit flare/glow/halo/star token OR texture name suggests light flare
            bool isPathSafe = hasFlareTexture || ContainsAny(path, "flare", "glow", "halo", "glare", "fx_", "sprite", "star", "corona", "bloom");

            // Exclude volumetric/shaft renderers that carry no flare indicator
            if (isAdditiveOrParticle)
            {
                // Additive or particle renderers qualify unless the path says volumetric or shaft
                // and neither the texture nor the path has a flare indicator.
                if (ContainsAny(path, "volumetric", "shaft") && !isPathSafe) return false;
                return true;
            }

            // For Translucent/Unlit, require specific path/texture indicators or specific names!
            if (isPathSafe) return true;

            // Bypass transparent/translucent housing components, cabin housings, lens covers, and casings
            if (ContainsAny(name, "glass", "window", "cover", "dome", "lens", "housing", "door", "panel"))
            {
                return false;
            }

            // SpriteRenderers that reached this point (translucent or unlit, not housing-named)
            // count as flares without a mesh test.
            if (ren is SpriteRenderer) return true;

            // 3. Geometric validation for small, low-poly flare quads/discs
            MeshFilter mf = ren.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                // Example: a 4-vertex quad passes whatever its thickness; a 20-vertex disc whose
                // thinnest bounds axis is 0.01 passes; a 20-vertex box 0.1 thick fails, as does
                // any mesh with more than 24 vertices.
                int vCount = mf.sharedMesh.vertexCount;
                Vector3 size = mf.sharedMesh.bounds.size;
                float minDim = Mathf.Min(size.x, Mathf.Min(size.y, size.z));

                // Low-poly meshes (vertexCount <= 24) that are either thinner than 2cm or minimal quads (vertexCount <= 12)
                if (vCount > 0 && vCount <= 24 && (minDim < 0.02f || vCount <= 12))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A material counts as emissive only if it has _EmissiveColor and its shader name contains
        /// "Emissive", "TU/" or "Standard"; any shader name containing "Waterfall" is rejected even
        /// when the other tests pass.
        /// </summary>
        private static bool IsEmissiveMaterial(Material m)
        {
            if (m == null || m.shader == null || !m.HasProperty(ID_EmissiveColor)) return false;
            string sh = m.shader.name ?? "";
            if (sh.IndexOf("Waterfall", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return sh.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   sh.IndexOf("TU/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   sh.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when at least one shared material slot passes IsEmissiveMaterial.
        /// </summary>
        private static bool HasEmissiveMaterial(Renderer ren)
        {
            if (ren == null) return false;
            Material[] mats = ren.sharedMaterials;
            if (mats == null) return false;
            for (int m = 0; m < mats.Length; m++)
            {
                if (IsEmissiveMaterial(mats[m])) return true;
            }
            return false;
        }

        /// <summary>
        /// Called for each kerbal part on every scan. It prunes entries whose lights or renderers
        /// were destroyed, adds new spotlights, and appends material slots not already tracked, so
        /// repeat scans do not duplicate slots or clones.
        /// </summary>
        private void RegisterOrRefreshEVAPart(Part part, KerbalEVA eva)
        {
            int id = part.GetInstanceID();
            if (!_evaHooks.TryGetValue(id, out EVAHelmetHook h))
            {
                h = new EVAHelmetHook { Part = part, KerbalEVA = eva };
                _evaHooks[id] = h;
            }

            // Clean up destroyed lights/renderers from prior KerbalEVA generations
            for (int i = h.SpotLights.Count - 1; i >= 0; i--)
            {
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // visited.
                if (h.SpotLights[i] == null) h.SpotLights.RemoveAt(i);
            }
            for (int i = h.LampMaterials.Count - 1; i >= 0; i--)
            {
                if (h.LampMaterials[i].Renderer == null)
                {
                    // A slot whose renderer is gone can no longer be restored, but its clone is
                    // still destroyed so it does not outlive the renderer.
                    if (h.LampMaterials[i].ClonedMat != null)
                        UnityEngine.Object.Destroy(h.LampMaterials[i].ClonedMat);
                    h.LampMaterials.RemoveAt(i);
                }
            }

            // 1. Refresh Kerbal spotlight headlamps
            Light[] childLights = part.GetComponentsInChildren<Light>(true);
            bool hasSpotLights = false;
            for (int l = 0; l < childLights.Length; l++)
            {
                Light childLight = childLights[l];
                if (childLight == null) continue;

                if (childLight.type == LightType.Spot)
                {
                    hasSpotLights = true;
                    if (!h.SpotLights.Contains(childLight)) h.SpotLights.Add(childLight);
                }
            }

            // Fallback name match for helmets without spot components
            if (!hasSpotLights && h.SpotLights.Count == 0)
            {
                for (int l = 0; l < childLights.Length; l++)
                {
                    Light childLight = childLights[l];
                    if (childLight == null || childLight.type == LightType.Directional) continue;
                    string rel = GetRelativePath(childLight.transform, part.transform);
                    if (ContainsAny(rel, "head", "helmet", "lamp", "light", "flare") && !h.SpotLights.Contains(childLight))
                    {
                        h.SpotLights.Add(childLight);
                    }
                }
            }

            // 2. Identify head/lamp transform roots that are affected by headlamps
            List<Transform> affectedRoots = new List<Transform>();
            for (int i = 0; i < h.SpotLights.Count; i++)
            {
                Light spotLight = h.SpotLights[i];
                // The part's own transform is excluded, otherwise every renderer on the kerbal
                // would count as under a lamp root.
                if (spotLight != null && spotLight.transform != part.transform && !affectedRoots.Contains(spotLight.transform))
                {
                    affectedRoots.Add(spotLight.transform);
                }
            }

            // 3. Collect emissive lamp/flare renderer materials (children of headlamp roots or named as lamps/flares)
            Shader additiveShader = Shader.Find("Legacy Shaders/Particles/Additive") ??
                                    Shader.Find("Particles/Additive") ??
                                    Shader.Find("KSP/Particles/Additive");

            Renderer[] childRenderers = part.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < childRenderers.Length; r++)
            {
                Renderer ren = childRenderers[r];
                if (ren == null) continue;
                if (ren.GetType().Name == "ParticleSystemRenderer") continue; // Do not override backpack jetpack thruster particles!
                if (IsAnyWaterfallRenderer(ren)) continue; // Never touch Waterfall volumetric shaders

                string path = GetRelativePath(ren.transform, part.transform);
                string name = ren.gameObject.name ?? "";

                // Check if renderer is under any headlamp-affected root (or named as head/lamp/flare)
                bool isUnderAffectedRoot = IsUnderAnyTransform(ren.transform, affectedRoots);
                bool isNamedLightFlare = ContainsAny(name, "headlamp", "lamp", "light", "flare", "bulb");

                // Safety checks (skip bodies, jetpacks, parachutes, decals, flags unless clearly a lamp)
                if (ContainsAny(name, "helmet", "body", "suit", "visor", "glass", "neck", "collar", "head", "eye", "pupil", "teeth", "jetpack", "thruster", "rcs", "parachute", "flag", "decal") && !isNamedLightFlare) continue;
                // Jetpack, parachute, camera and similar paths are skipped unless the renderer
                // sits under a headlamp root.
                if (ContainsAny(path, "jetpack", "thruster", "rcs", "parachute", "flag", "decal", "backpack", "storage", "camera", "firefly") && !isUnderAffectedRoot) continue;

                if (!isUnderAffectedRoot && !isNamedLightFlare) continue;

                Material[] mats = ren.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;

                bool isMultiMat = mats.Length > 1;
                // Cloned slots on one renderer share one array, so each assignment carries every
                // clone.
                Material[] clonedMats = null;

                // Each qualifying slot of the renderer becomes its own record; non-emissive,
                // non-sprite materials are ignored.
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null || mat.shader == null) continue;

                    string shName = mat.shader.name ?? "";
                    bool isEmissive = IsEmissiveMaterial(mat);
                    // Emissive materials take precedence; the sprite branch applies only to
                    // non-emissive materials with additive, particle, translucent, transparent or
                    // unlit shader names.
                    bool isSpriteOrParticle = !isEmissive && ContainsAny(shName, "Additive", "Particle", "Flare", "Translucent", "Transparent", "Unlit");

                    if (!isEmissive && !isSpriteOrParticle) continue;

                    // Deduplicate
                    if (ContainsEVALampMat(h.LampMaterials, ren, m)) continue;

                    EVALampMatRef slot = new EVALampMatRef
                    {
                        Renderer = ren,
                        MaterialIndex = m,
                        IsMultiMaterial = isMultiMat,
                        IsSpriteShader = false,
                        UsesClonedAdditiveMat = false
                    };

                    if (isEmissive)
                    {
                        slot.IsSpriteShader = false;
                    }
                    else
                    {
                        slot.IsSpriteShader = true;

                        // Particle/Additive/Translucent/Unlit: decide whether to upgrade/clone to Legacy Additive shader
                        bool needsClone = false;
                        if (additiveShader != null)
                        {
                            // Cloning happens when the shader lacks _TintColor or is premultiplied
                            // or alpha-blended, and only when an additive shader was found.
                            if (!mat.HasProperty(ID_TintColor)) needsClone = true;
                            if (shName.IndexOf("Premultiply", StringComparison.OrdinalIgnoreCase) >= 0) needsClone = true;
                            if (shName.IndexOf("Alpha Blended", StringComparison.OrdinalIgnoreCase) >= 0) needsClone = true;
                        }

                        if (needsClone)
                        {
                            Material cm = new Material(additiveShader);
                            cm.name = (mat.name ?? "EVAFlares") + "_PLF_HDR";
                            // HideAndDontSave keeps the clone out of saved scenes and from being
                            // unloaded as an unused asset, which is why
                            // RestoreAndDestroyEVAMaterials destroys it explicitly.
                            cm.hideFlags = HideFlags.HideAndDontSave;

                            // Copy original main texture, scale and offset
                            Texture origTex = SafeGetMainTexture(mat);
                            if (origTex != null)
                            {
                                cm.SetTexture(ID_MainTex, origTex);
                                cm.SetTextureScale(ID_MainTex, mat.GetTextureScale(ID_MainTex));
                                cm.SetTextureOffset(ID_MainTex, mat.GetTextureOffset(ID_MainTex));
                            }

                            // Set neutral grey additive tint (0.5, 0.5, 0.5, 0.5)
                            cm.SetColor(ID_TintColor, new Color(0.5f, 0.5f, 0.5f, 0.5f));

                            // Each slot keeps its own copy of the renderer's materials as they
                            // were at scan time, which RestoreEVASlot assigns back.
                            Material[] origMats = (Material[])mats.Clone();
                            if (clonedMats == null) clonedMats = (Material[])mats.Clone();
                            clonedMats[m] = cm;

                            slot.UsesClonedAdditiveMat = true;
                            slot.OrigSharedMats = origMats;
                            slot.ClonedSharedMats = clonedMats;
                            slot.ClonedMat = cm;
                        }
                    }

                    h.LampMaterials.Add(slot);
                }
            }
        }

        /// <summary>
        /// Does nothing unless WasApplied is set, so restoring a slot twice, or one that was never
        /// boosted, is harmless.
        /// </summary>
        private static void RestoreEVASlot(EVALampMatRef slot)
        {
            if (slot == null || slot.Renderer == null || !slot.WasApplied) return;

            if (slot.UsesClonedAdditiveMat)
            {
                if (slot.OrigSharedMats != null)
                {
                    // Cloned slots are undone by assigning the original array back rather than
                    // clearing a property block.
                    slot.Renderer.sharedMaterials = slot.OrigSharedMats;
                }
            }
            else if (slot.IsMultiMaterial)
            {
                // Clears only this slot's per-material block, leaving the renderer's other slots
                // untouched.
                slot.Renderer.SetPropertyBlock(null, slot.MaterialIndex);
            }
            else
            {
                slot.Renderer.SetPropertyBlock(null);
            }
            slot.WasApplied = false;
        }

        /// <summary>
        /// Restores every slot, destroys every clone, and empties the list; the hook itself is left
        /// for the caller to remove.
        /// </summary>
        private static void RestoreAndDestroyEVAMaterials(EVAHelmetHook hook)
        {
            if (hook == null) return;
            for (int i = 0; i < hook.LampMaterials.Count; i++)
            {
                EVALampMatRef slot = hook.LampMaterials[i];
                RestoreEVASlot(slot);

                if (slot.ClonedMat != null)
                {
                    UnityEngine.Object.Destroy(slot.ClonedMat);
                    slot.ClonedMat = null;
                }
            }
            hook.LampMaterials.Clear();
        }

        // Converts a live light color and intensity factor into an HDR emissive color:
        // brighter values grow sub-linearly for saturated hues and blend towards white as they get hotter.
        private static Color ComputeConditionedHDRColor(Color liveColor, float liveFactor, float hdrBoost)
        {
            float r = Mathf.Max(0f, liveColor.r);
            float g = Mathf.Max(0f, liveColor.g);
            float b = Mathf.Max(0f, liveColor.b);
            float maxC = Mathf.Max(r, Mathf.Max(g, b));

            // Absolute black zero guard
            if (maxC <= 0.0005f || liveFactor <= 0.0005f || hdrBoost <= 0.0005f)
            {
                return Color.black;
            }

            // 1. Normalized chroma
            float rn = r / maxC;
            float gn = g / maxC;
            float bn = b / maxC;
            float minC = Mathf.Min(rn, Mathf.Min(gn, bn));

            // saturation: 1.0 = richly saturated hue (red/green/cyan/magenta/amber), 0.0 = pure neutral/white
            float saturation = Mathf.Clamp01(1.0f - minC);

            // 2. Rec. 709 luminance
            float lum = 0.2126f * rn + 0.7152f * gn + 0.0722f * bn;

            // 3. Combined power, softened above 1.0 for saturated hues
            float combinedPower = liveFactor * maxC * hdrBoost;
            // The exponent drops below 1 only for saturated hues, and it is only applied when
            // combinedPower > 1. Values of 1 or less pass through linearly, so dim lights are never
            // brightened by it.
            float powerExponent = Mathf.Lerp(1.0f, 0.95f, saturation);
            float softenedPower = combinedPower > 1.0f ? Mathf.Pow(combinedPower, powerExponent) : combinedPower;

            // 4. Luminance-dependent overbright compensation for saturated hues
            float overbrightSaturated = 0.5f + 0.62f * lum;
            // Worked example with liveColor (1, 0.5, 0), liveFactor 1 and hdrBoost 3. The
            // normalized chroma is (1, 0.5, 0), so minC is 0 and saturation is 1. lum is 0.570 and
            // combinedPower is 3. softenedPower is 3^0.95, about 2.84. overbrightSaturated is
            // 0.854, so the shutter is 1 / 0.868, about 1.152, and emissivePower is about 3.27. For
            // a white light, saturation is 0, so this is simply combinedPower, and the result is
            // (3, 3, 3).
            float overbrightShutter = 1.0f / Mathf.Lerp(1.0f, overbrightSaturated, saturation * 0.9f);

            float emissivePower = softenedPower * overbrightShutter;

            // 5. White-hot blend above 1.0
            float portion = Mathf.Max(0f, emissivePower - 1.0f);
            // The white blend grows with overbright power but stays under 0.24 of the way to
            // white, and it is zero for neutral colors or when emissivePower is 1 or less.
            float finalChroma = portion / (portion + 4.5f) * 0.24f * saturation;

            float outR = Mathf.Lerp(rn, 1.0f, finalChroma);
            float outG = Mathf.Lerp(gn, 1.0f, finalChroma);
            float outB = Mathf.Lerp(bn, 1.0f, finalChroma);

            // 6. Composite emissive color: lightColor * emissivePower
            return new Color(outR * emissivePower, outG * emissivePower, outB * emissivePower, 1.0f);
        }

        /// <summary>
        /// Runs every frame for every light hook. Flare suppression follows only the two strip
        /// settings and does not depend on whether the light is on. The emissive override is
        /// written only while the HDR overhaul is on and the light is judged lit, and is cleared
        /// once when either stops.
        /// </summary>
        private void ApplyLightPartOverrides()
        {
            bool isHdrOn = _controller.OverhaulVesselLights;
            bool suppressWaterfall = _controller.StripWaterfallLightFlares;
            bool suppressStock = _controller.StripStockPartLightFlares;
            float hdrBoost = _controller.PartLightHDRBoost;

            foreach (var kv in _lightHooks)
            {
                LightPartHook h = kv.Value;
                if (h.Part == null || h.ModuleLight == null) continue;

                // --- Stock & Waterfall Flare Suppression on Vessel Parts ---
                
                // 1. Suppress Waterfall Renderers
                for (int wi = 0; wi < h.WaterfallFlares.Count; wi++)
                {
                    WaterfallFlareRef wf = h.WaterfallFlares[wi];
                    if (wf.Renderer == null) continue;

                    if (suppressWaterfall)
                    {
                        if (wf.Renderer.enabled) wf.Renderer.enabled = false;
                        // The existing block is read first, so properties already set on the
                        // renderer survive alongside the zeroed brightness and tints.
                        wf.Renderer.GetPropertyBlock(_sharedMPB);
                        _sharedMPB.SetFloat(ID_Brightness, 0f);
                        _sharedMPB.SetColor(ID_TintColor, Color.clear);
                        _sharedMPB.SetColor(ID_StartTint, Color.clear);
                        _sharedMPB.SetColor(ID_EndTint, Color.clear);
                        _sharedMPB.SetColor(ID_Color, Color.clear);
                        wf.Renderer.SetPropertyBlock(_sharedMPB);
                        wf.WasSuppressed = true;
                    }
                    else if (wf.WasSuppressed)
                    {
                        // Undoing clears the whole block and puts back the enabled state recorded
                        // at registration.
                        wf.Renderer.SetPropertyBlock(null);
                        wf.Renderer.enabled = wf.OrigEnabled;
                        wf.WasSuppressed = false;
                    }
                }

                // 2. Suppress Stock Prefab Light.flare refs, Unity LensFlare components, and Renderer flares
                for (int si = 0; si < h.StockFlares.Count; si++)
                {
                    StockLightFlareRef sf = h.StockFlares[si];
                    // Suppression is written again every frame, so a flare re-enabled or
                    // reassigned by other code is hidden again on the next frame.
                    if (suppressStock)
                    {
                        // Light.flare
                        if (sf.LightComp != null && sf.LightComp.flare != null)
                        {
                            sf.LightComp.flare = null;
                        }
                        // LensFlare component
                        if (sf.LensFlareComp != null && sf.LensFlareComp.enabled)
                        {
                            sf.LensFlareComp.enabled = false;
                        }
                        // Raw Renderer flare: hide and black out MPB
                        if (sf.FlareRenderer != null)
                        {
                            if (sf.FlareRenderer.enabled) sf.FlareRenderer.enabled = false;
                            sf.FlareRenderer.GetPropertyBlock(_sharedMPB);
                            _sharedMPB.SetColor(ID_TintColor, Color.clear);
                            _sharedMPB.SetColor(ID_Color, Color.clear);
                            _sharedMPB.SetColor(ID_EmissiveColor, Color.clear);
                            sf.FlareRenderer.SetPropertyBlock(_sharedMPB);
                        }
                        sf.WasSuppressed = true;
                    }
                    else if (sf.WasSuppressed)
                    {
                        // Restore Light.flare
                        if (sf.LightComp != null)
                        {
                            // Assigns the flare captured at registration, even if the light had
                            // none by then.
                            sf.LightComp.flare = sf.OrigFlare;
                        }
                        // Restore LensFlare component
                        if (sf.LensFlareComp != null)
                        {
                            sf.LensFlareComp.enabled = sf.OrigLensFlareEnabled;
                        }
                        // Restore Renderer flare: clear MPB and re-enable
                        if (sf.FlareRenderer != null)
                        {
                            sf.FlareRenderer.SetPropertyBlock(null);
                            sf.FlareRenderer.enabled = sf.OrigRendererEnabled;
                        }
                        sf.WasSuppressed = false;
                    }
                }

                // --- Dynamic Lens Emissive Gating ---
                if (!isHdrOn)
                {
                    // With the overhaul off, lens blocks are cleared once and the emissive step is
                    // skipped for this part, while the flare suppression above still ran.
                    if (h.WasEmissiveApplied)
                    {
                        RestoreLightPartEmissives(h);
                        h.WasEmissiveApplied = false;
                    }
                    continue;
                }

                Color liveColor;
                float liveFactor;
                // The factor is normalized live intensity when a child light is visible, otherwise
                // 0 or 1 from the module's own state.
                EvaluateLiveModuleLightState(h, out liveColor, out liveFactor);

                // Only boost lens emissive if the part is truly operational & casting light!
                if (liveFactor > 0.005f && liveColor.maxColorComponent > 0.005f)
                {
                    // One color per part, computed once and written to all of its lens renderers.
                    Color conditionedEmiss = ComputeConditionedHDRColor(liveColor, liveFactor, hdrBoost);

                    // Apply shared property block overrides to lens renderers only
                    for (int r = 0; r < h.LensRenderers.Count; r++)
                    {
                        Renderer ren = h.LensRenderers[r];
                        if (ren == null) continue;

                        // Reads the renderer's block first so only _EmissiveColor changes on it.
                        ren.GetPropertyBlock(_sharedMPB);
                        _sharedMPB.SetColor(ID_EmissiveColor, conditionedEmiss);
                        ren.SetPropertyBlock(_sharedMPB);
                    }
                    h.WasEmissiveApplied = true;
                }
                else if (h.WasEmissiveApplied)
                {
                    RestoreLightPartEmissives(h);
                    h.WasEmissiveApplied = false;
                }
            }
        }

        /// <summary>
        /// Picks the visible child light with the highest intensity relative to its reference, and
        /// uses its color and ratio. Example: intensity 3 against a reference of 2 gives a factor
        /// of 1.5; intensity 12 against 2 is clamped to 5.
        /// </summary>
        private void EvaluateLiveModuleLightState(LightPartHook h, out Color liveColor, out float liveFactor)
        {
            ModuleLight ml = h.ModuleLight;

            // Read the current in-flight color & brightness from the ModuleLight physical settings
            liveColor = new Color(Mathf.Clamp01(ml.lightR), Mathf.Clamp01(ml.lightG), Mathf.Clamp01(ml.lightB), 1.0f);

            // Check child Light component states
            liveFactor = 0.0f;
            bool hasVisibleLight = false;
            float highestNormInt = 0.0f;
            Color peakColor = liveColor;

            for (int i = 0; i < h.Lights.Count; i++)
            {
                Light l = h.Lights[i];
                if (l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.001f)
                {
                    hasVisibleLight = true;
                    // Falls back to a reference of 1.0 if the parallel list is short or the stored
                    // value is 0.05 or below.
                    float refInt = (i < h.RefIntensities.Count && h.RefIntensities[i] > 0.05f) ? h.RefIntensities[i] : 1.0f;
                    float normInt = Mathf.Clamp(l.intensity / refInt, 0.0f, 5.0f);
                    if (normInt > highestNormInt)
                    {
                        highestNormInt = normInt;
                        peakColor = l.color;
                    }
                }
            }

            if (hasVisibleLight)
            {
                liveColor = peakColor;
                liveFactor = highestNormInt;
            }
            else
            {
                // No visible child Light: evaluate KSP ModuleLight directly
                if (!ml.isOn)
                {
                    liveFactor = 0.0f;
                    return;
                }

                // Handle strobe blink phase
                if (_fiML_IsBlinking != null && (bool)_fiML_IsBlinking.GetValue(ml))
                {
                    // Both fields are read through reflection and cast straight to bool.
                    if (_fiML_BlinkState != null && !(bool)_fiML_BlinkState.GetValue(ml))
                    {
                        liveFactor = 0.0f; // Currently blinked off
                        return;
                    }
                }

                // Handle headlight / spotlight cast toggle
                bool castLight = _fiML_CastLight == null || (bool)_fiML_CastLight.GetValue(ml);
                // If the field was not found, castLight counts as true. When the module is not
                // casting light, or the part has no tracked lights, the lens still glows at factor
                // 1.
                if (castLight && h.Lights.Count > 0)
                {
                    liveFactor = 0.0f; // Lights should be casting but none are visible
                    return;
                }

                liveFactor = 1.0f;
            }
        }

        /// <summary>
        /// Clears the whole block on each lens renderer that has one; renderers without a block are
        /// left alone.
        /// </summary>
        private void RestoreLightPartEmissives(LightPartHook h)
        {
            for (int r = 0; r < h.LensRenderers.Count; r++)
            {
                Renderer ren = h.LensRenderers[r];
                if (ren == null) continue;
                if (ren.HasPropertyBlock())
                {
                    ren.SetPropertyBlock(null);
                }
            }
        }

        /// <summary>
        /// Each frame, for every kerbal: if boosting is on and a spotlight is lit, every lamp slot
        /// is driven from that light's color; otherwise slots that were boosted are restored.
        /// </summary>
        private void ApplyEVAHelmetOverrides()
        {
            bool boostHelmet = _controller.BoostEVAHelmetLights;
            float hdrBoost = _controller.EVAHelmetHDRBoost;

            foreach (var kv in _evaHooks)
            {
                EVAHelmetHook h = kv.Value;
                if (h.Part == null || h.KerbalEVA == null) continue;

                // Check active headlamp spotlights
                bool isHeadlampOn = false;
                // Warm white default, used when the lit spotlight's color is almost black.
                Color peakSpotColor = new Color(1.0f, 0.96f, 0.90f, 1.0f);

                if (boostHelmet)
                {
                    for (int i = 0; i < h.SpotLights.Count; i++)
                    {
                        Light l = h.SpotLights[i];
                        if (l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.01f)
                        {
                            isHeadlampOn = true;
                            if (l.color.maxColorComponent > 0.05f)
                            {
                                peakSpotColor = l.color;
                            }
                            // The first lit spotlight in list order sets the color; later ones are
                            // not checked.
                            break;
                        }
                    }
                }

                for (int r = 0; r < h.LampMaterials.Count; r++)
                {
                    EVALampMatRef slot = h.LampMaterials[r];
                    if (slot.Renderer == null) continue;

                    if (isHeadlampOn)
                    {
                        // The factor is fixed at 1, so brightness comes from the spot color and
                        // the helmet boost, not from the spotlight's intensity.
                        Color emiss = ComputeConditionedHDRColor(peakSpotColor, 1.0f, hdrBoost);

                        if (slot.UsesClonedAdditiveMat && slot.ClonedMat != null && slot.ClonedSharedMats != null)
                        {
                            Material[] current = slot.Renderer.sharedMaterials;
                            // The cloned array is assigned only when the renderer is not already
                            // showing the clone at this index, so a reset by other code is undone
                            // without reassigning every frame.
                            if (current == null || slot.MaterialIndex >= current.Length || current[slot.MaterialIndex] != slot.ClonedMat)
                            {
                                slot.Renderer.sharedMaterials = slot.ClonedSharedMats;
                            }
                            // Any leftover block is cleared so it cannot override the clone's
                            // tint.
                            if (slot.Renderer.HasPropertyBlock())
                            {
                                if (slot.IsMultiMaterial) slot.Renderer.SetPropertyBlock(null, slot.MaterialIndex);
                                else slot.Renderer.SetPropertyBlock(null);
                            }
                            // Halved to match the additive shader's doubling of its tint; alpha
                            // stays at the neutral 0.5.
                            Color tintCol = new Color(emiss.r * 0.5f, emiss.g * 0.5f, emiss.b * 0.5f, 0.5f);
                            // Written on the clone itself, which only this renderer's cloned array
                            // uses, so no other renderer is affected.
                            slot.ClonedMat.SetColor(ID_TintColor, tintCol);
                            slot.WasApplied = true;
                        }
                        else
                        {
                            if (slot.IsMultiMaterial)
                                slot.Renderer.GetPropertyBlock(_sharedMPB, slot.MaterialIndex);
                            else
                                slot.Renderer.GetPropertyBlock(_sharedMPB);

                            // Emissive slots receive the HDR color in _EmissiveColor; sprite slots
                            // receive a halved _TintColor and the full color in _Color, covering
                            // shaders that read either property.
                            if (!slot.IsSpriteShader)
                            {
                                _sharedMPB.SetColor(ID_EmissiveColor, emiss);
                            }
                            else
                            {
                                _sharedMPB.SetColor(ID_TintColor, new Color(emiss.r * 0.5f, emiss.g * 0.5f, emiss.b * 0.5f, 0.5f));
                                _sharedMPB.SetColor(ID_Color, emiss);
                            }

                            if (slot.IsMultiMaterial)
                                slot.Renderer.SetPropertyBlock(_sharedMPB, slot.MaterialIndex);
                            else
                                slot.Renderer.SetPropertyBlock(_sharedMPB);
                            slot.WasApplied = true;
                        }
                    }
                    else if (slot.WasApplied)
                    {
                        // Restores each boosted slot once when the headlamp goes off or boosting
                        // is disabled.
                        RestoreEVASlot(slot);
                    }
                }
            }
        }

        /// <summary>
        /// Sums flare records over every light hook, dead or alive, into the public totals.
        /// </summary>
        private void RecountStats()
        {
            int wf = 0;
            int stock = 0;
            foreach (var kv in _lightHooks)
            {
                wf += kv.Value.WaterfallFlares.Count;
                stock += kv.Value.StockFlares.Count;
            }
            HookedWaterfallFlareCount = wf;
            HookedStockFlareCount = stock;
        }

        /// <summary>
        /// Prints a full diagnostic summary of all hooked components to the KSP Debug log.
        /// </summary>
        public void LogDiagnostics()
        {
            // Dead hooks are skipped. CondHDR is computed from the current state and boost even
            // when the overhaul is off, so it shows what would be applied rather than what is
            // applied.
            UnityEngine.Debug.Log($"[ProceduralLensFlares] === v{ProceduralLensFlareController.ModVersion} Vessel Light Hook Summary ===");
            UnityEngine.Debug.Log($"[ProceduralLensFlares] Hooked LightParts={_lightHooks.Count} | WaterfallFlares={HookedWaterfallFlareCount} | StockFlares={HookedStockFlareCount} | EVAKerbals={_evaHooks.Count}");

            foreach (var kv in _lightHooks)
            {
                LightPartHook h = kv.Value;
                if (h.Part == null || h.ModuleLight == null) continue;

                Color lc;
                float lf;
                EvaluateLiveModuleLightState(h, out lc, out lf);
                Color condEmiss = ComputeConditionedHDRColor(lc, lf, _controller.PartLightHDRBoost);

                UnityEngine.Debug.Log($"[ProceduralLensFlares]   Part '{h.Part.name}' isOn={h.ModuleLight.isOn} PAW=({h.ModuleLight.lightR:F2},{h.ModuleLight.lightG:F2},{h.ModuleLight.lightB:F2}) LiveFac={lf:F2} CondHDR=({condEmiss.r:F2},{condEmiss.g:F2},{condEmiss.b:F2}) | Lights={h.Lights.Count} Lenses={h.LensRenderers.Count} WF={h.WaterfallFlares.Count} Stock={h.StockFlares.Count}");
            }

            foreach (var kv in _evaHooks)
            {
                EVAHelmetHook h = kv.Value;
                if (h.Part == null || h.KerbalEVA == null) continue;

                int activeSpots = 0;
                for (int i = 0; i < h.SpotLights.Count; i++)
                {
                    Light l = h.SpotLights[i];
                    if (l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0.01f) activeSpots++;
                }

                int slotsApplied = 0;
                for (int i = 0; i < h.LampMaterials.Count; i++)
                {
                    if (h.LampMaterials[i].WasApplied) slotsApplied++;
                }

                UnityEngine.Debug.Log($"[ProceduralLensFlares]   EVA '{h.Part.name}' ActiveSpots={activeSpots}/{h.SpotLights.Count} | AppliedLampMats={slotsApplied}/{h.LampMaterials.Count}");
            }
        }

        #region Helper Utilities

        /// <summary>
        /// Checks for _MainTex first, so mainTexture is never read on a shader without that
        /// property.
        /// </summary>
        private static Texture SafeGetMainTexture(Material m)
        {
            if (m != null && m.HasProperty(ID_MainTex))
            {
                return m.mainTexture;
            }
            return null;
        }

        /// <summary>
        /// Counts tr itself as under a root, then walks each parent up to the scene root.
        /// </summary>
        private static bool IsUnderAnyTransform(Transform tr, List<Transform> roots)
        {
            if (tr == null || roots == null || roots.Count == 0) return false;
            Transform curr = tr;
            while (curr != null)
            {
                for (int i = 0; i < roots.Count; i++)
                {
                    if (curr == roots[i]) return true;
                }
                curr = curr.parent;
            }
            return false;
        }

        /// <summary>
        /// Linear reference scans; the lists are per part and small.
        /// </summary>
        private static bool ContainsWaterfallRenderer(List<WaterfallFlareRef> list, Renderer ren)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Renderer == ren) return true;
            }
            return false;
        }

        private static bool ContainsStockLightFlare(List<StockLightFlareRef> list, Light l)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].LightComp == l) return true;
            }
            return false;
        }

        private static bool ContainsStockLensFlare(List<StockLightFlareRef> list, LensFlare lf)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].LensFlareComp == lf) return true;
            }
            return false;
        }

        private static bool ContainsStockFlareRenderer(List<StockLightFlareRef> list, Renderer ren)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].FlareRenderer == ren) return true;
            }
            return false;
        }

        /// <summary>
        /// A renderer can have several records, one per material index.
        /// </summary>
        private static bool ContainsEVALampMat(List<EVALampMatRef> list, Renderer ren, int matIndex)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Renderer == ren && list[i].MaterialIndex == matIndex) return true;
            }
            return false;
        }

        // Constructs relative path from a Transform up to the root (e.g. parent transform) for identifying paths like "kerbalEVA/helmet/head/glow"
        private static string GetRelativePath(Transform tr, Transform root)
        {
            if (tr == null) return "";
            string path = tr.name;
            Transform p = tr.parent;
            int safety = 0;
            while (p != null && p != root && safety < 8)
            {
                path = p.name + "/" + path;
                p = p.parent;
                safety++;
            }
            return path;
        }

        /// <summary>
        /// Case-insensitive substring match; null or empty text never matches. Tokens match inside
        /// longer words, so "light" matches "spotlight" and "star" matches "start".
        /// </summary>
        private static bool ContainsAny(string text, params string[] tokens)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < tokens.Length; i++)
            {
                if (text.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Unsubscribes every handler added in Initialize, then undoes every override still in
        /// place, so the scene keeps no hidden renderers, nulled flares, leftover blocks or cloned
        /// materials.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onFlightReady.Remove(OnSceneEvent);
            GameEvents.onVesselCreate.Remove(OnVesselEvent);
            GameEvents.onVesselLoaded.Remove(OnVesselEvent);
            GameEvents.onVesselWasModified.Remove(OnVesselEvent);
            GameEvents.onVesselChange.Remove(OnVesselEvent);
            GameEvents.onPartDie.Remove(OnPartDie);

            foreach (var kv in _lightHooks)
            {
                LightPartHook h = kv.Value;
                // Lens blocks are cleared only if an override was recorded as applied.
                if (h.WasEmissiveApplied) RestoreLightPartEmissives(h);

                for (int i = 0; i < h.WaterfallFlares.Count; i++)
                {
                    WaterfallFlareRef wf = h.WaterfallFlares[i];
                    if (wf.Renderer != null && wf.WasSuppressed)
                    {
                        wf.Renderer.SetPropertyBlock(null);
                        wf.Renderer.enabled = wf.OrigEnabled;
                    }
                }
                for (int i = 0; i < h.StockFlares.Count; i++)
                {
                    StockLightFlareRef sf = h.StockFlares[i];
                    // Only records marked suppressed are restored, so flares never touched keep
                    // whatever state they have now.
                    if (sf.WasSuppressed)
                    {
                        if (sf.LightComp != null) sf.LightComp.flare = sf.OrigFlare;
                        if (sf.LensFlareComp != null) sf.LensFlareComp.enabled = sf.OrigLensFlareEnabled;
                        if (sf.FlareRenderer != null)
                        {
                            sf.FlareRenderer.SetPropertyBlock(null);
                            sf.FlareRenderer.enabled = sf.OrigRendererEnabled;
                        }
                    }
                }
            }
            _lightHooks.Clear();

            foreach (var kv in _evaHooks)
            {
                // Restores each helmet slot and destroys its clone before the map is cleared.
                RestoreAndDestroyEVAMaterials(kv.Value);
            }
            _evaHooks.Clear();
        }


        #endregion
    }
    #endregion
}
