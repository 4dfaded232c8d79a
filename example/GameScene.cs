/*
 * Builds in memory the game state that the plug-in reads, then starts the plug-in's addons the way
 * the game does when a scene loads. Build first resets the shared static state: the loaded scene,
 * the map view, the assembly list, the toolbar, the cameras, and the vessel and body lists. It
 * then creates each object and stores it both in those globals and in the returned GameScene, so a
 * caller can reach and change the scene afterwards. StartAddons is a separate step that
 * instantiates every [KSPAddon] class of the plug-in's assembly. AddRenderer is the shared helper
 * for the named renderers Build attaches.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace ProceduralLensFlares.Example
{
    /// <summary>
    /// The game's part: sets up a scene as the game would and creates every [KSPAddon] class of
    /// the plug-in on a new GameObject, as the game does when a scene loads.
    /// </summary>
    public class GameScene
    {
        /// <summary>
        /// References to the objects Build made. They are the same instances the globals point to,
        /// so changing one here changes what the plug-in sees.
        /// </summary>
        public Camera FlightCamera;
        public CelestialBody Home;
        public CelestialBody Sun;
        public SpaceCenter Site;
        public MeshRenderer RunwayLight;
        public SunFlare SunFlare;
        public Material SunFlareMaterial;
        public Vessel Vessel;
        public Part LightPart;
        public ModuleLight ModuleLight;
        public Light Spotlight;
        public MeshRenderer Lens;

        /// <summary>
        /// Declares the shaders, sets the scene and the loaded assemblies, and makes an HDR
        /// flight camera, the home body with the sun below the launch site's horizon (or above it
        /// by day), the launch site with one runway edge light, the sky mod's sun flare and one
        /// vessel with a light part that is on.
        /// </summary>
        public static GameScene Build(GameScenes scene = GameScenes.FLIGHT, bool tufx = true, bool hdr = true, bool night = true)
        {
            Engine.Reset();
            // This must come before every Shader.Find below: Find searches existing Shader
            // objects, so an undeclared name would give a null shader to the material.
            DeclareShaders();
            HighLogic.LoadedScene = scene;
            MapView.MapIsEnabled = false;
            // The list is static and outlives each Build, so it is cleared first. Otherwise a
            // scene built with tufx false would still show the TUFX entry from an earlier build.
            AssemblyLoader.loadedAssemblies.Clear();
            if (tufx) AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly("TUFX"));
            ApplicationLauncher.Instance = new ApplicationLauncher();
            ApplicationLauncher.Ready = true;
            // Only the flight camera exists in the new scene. Clearing these drops cameras left
            // from an earlier build.
            PlanetariumCamera.Camera = null;
            ScaledCamera.Instance = null;
            // Both lists are static. Without clearing, FlightGlobals.GetHomeBody, which takes the
            // first home world in Bodies, would return an earlier scene's body.
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.Bodies.Clear();

            GameScene s = new GameScene();
            GameObject camObj = new GameObject("Camera 00");
            s.FlightCamera = camObj.AddComponent<Camera>();
            s.FlightCamera.allowHDR = hdr;
            s.FlightCamera.pixelWidth = 1920;
            s.FlightCamera.pixelHeight = 1080;
            // FlightCamera.fetch lives on the same GameObject as the camera. Its mainCamera points
            // back to s.FlightCamera.
            global::FlightCamera.fetch = camObj.AddComponent<FlightCamera>();
            global::FlightCamera.fetch.mainCamera = s.FlightCamera;

            s.Home = new GameObject("Kerbin").AddComponent<CelestialBody>();
            // Puts the home body's centre 600000 below the origin on the y axis, so the origin
            // sits above it.
            s.Home.position = new Vector3d(0, -600000, 0);
            s.Home.isHomeWorld = true;
            FlightGlobals.Bodies.Add(s.Home);
            FlightGlobals.currentMainBody = s.Home;

            s.Sun = new GameObject("Sun").AddComponent<CelestialBody>();
            // At night the sun is at y = -1.3e10, beyond the home centre at y = -600000, so from
            // the origin the body lies between the viewer and the sun. By day it is at y =
            // +1.3e10, straight overhead.
            s.Sun.position = new Vector3d(0, night ? -1.3e10 : 1.3e10, 0);
            s.Sun.scaledBody = new GameObject("SunScaled");
            s.Sun.scaledBody.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
            // Planetarium.fetch.Sun is how the sun body is reached through the globals.
            Planetarium.fetch = new Planetarium { Sun = s.Sun };

            s.Site = new GameObject("SpaceCenter").AddComponent<SpaceCenter>();
            // The site stands on the home body and is published as SpaceCenter.Instance. The
            // runway edge light hangs under it, one level down via the "runway" child.
            s.Site.cb = s.Home;
            SpaceCenter.Instance = s.Site;
            GameObject runway = new GameObject("runway");
            runway.transform.SetParent(s.Site.transform, false);
            // The KSP/Emissive/Diffuse shader declares _Emissive and _EmissiveColor, so
            // HasProperty is true for both on this material.
            s.RunwayLight = AddRenderer("runway_edge_light", runway.transform, new Material(Shader.Find("KSP/Emissive/Diffuse")));

            GameObject flareObj = new GameObject("SunFlare");
            s.SunFlare = flareObj.AddComponent<SunFlare>();
            s.SunFlareMaterial = new Material(Shader.Find("Scatterer/sunFlare")) { name = "sunFlare" };
            // The same flare colour (1, 0.8, 0.6, 0.7) goes both on the material as a vector and
            // into settingsV1 as a Color, keeping the two in agreement.
            s.SunFlareMaterial.SetVector("flareColor", new Vector4(1f, 0.8f, 0.6f, 0.7f));
            s.SunFlare.sunflareMaterial = s.SunFlareMaterial;
            s.SunFlare.screenMesh = new Mesh { name = "SunFlareScreenMesh" };
            s.SunFlare.syntaxVersion = 1;
            s.SunFlare.settingsV1 = new SunFlare.SettingsV1 { assetPath = "Scatterer/sunflares/stock", flareColor = new Color(1f, 0.8f, 0.6f, 0.7f) };
            // Each 8×8 texture is registered under "GameData/" + assetPath + "/" + file + ".png"
            // and bound to the material. A ghost name gets the "sun" prefix, so "Ghost1" becomes
            // "sunGhost1", matching the property names DeclareShaders gives Scatterer/sunFlare.
            // "sunFlare" and "sunSpikes" already match.
            foreach (string file in new[] { "sunFlare", "sunSpikes", "Ghost1", "Ghost2", "Ghost3" })
            {
                Texture2D tex = new Texture2D(8, 8) { name = file };
                s.SunFlare.texturesDictionary["GameData/Scatterer/sunflares/stock/" + file + ".png"] = tex;
                s.SunFlareMaterial.SetTexture(file.StartsWith("Ghost") ? "sun" + file : file, tex);
            }

            s.Vessel = new GameObject("Vessel").AddComponent<Vessel>();
            // The vessel is both the active vessel and the only loaded one.
            FlightGlobals.ActiveVessel = s.Vessel;
            FlightGlobals.VesselsLoaded.Add(s.Vessel);
            s.LightPart = new GameObject("spotLight1").AddComponent<Part>();
            s.LightPart.transform.SetParent(s.Vessel.transform, false);
            // ModuleLight sits on the part's own GameObject, because Part.FindModuleImplementing
            // looks up components there.
            s.ModuleLight = s.LightPart.gameObject.AddComponent<ModuleLight>();
            s.ModuleLight.isOn = true;
            // This name must equal the renderer name "lens" given below. The lightMeshRenderer
            // field itself is left unset.
            s.ModuleLight.lightMeshRendererName = "lens";
            GameObject lamp = new GameObject("light");
            lamp.transform.SetParent(s.LightPart.transform, false);
            s.Spotlight = lamp.AddComponent<Light>();
            // Set explicitly because a new Light starts as Point in the stubs.
            s.Spotlight.type = LightType.Spot;
            // KSP/Emissive/Specular declares _EmissiveColor but not _Emissive, unlike the runway
            // light's shader.
            s.Lens = AddRenderer("lens", s.LightPart.transform, new Material(Shader.Find("KSP/Emissive/Specular")));
            // The part only counts as on the vessel once it is in vessel.parts; parenting the
            // transform alone is not enough.
            s.Vessel.parts.Add(s.LightPart);
            return s;
        }

        /// <summary>
        /// The shaders that the scene's materials use, each with its properties.
        /// </summary>
        private static void DeclareShaders()
        {
            new Shader("Unlit/Texture", "_MainTex");
            new Shader("KSP/Emissive/Diffuse", "_MainTex", "_Color", "_Emissive", "_EmissiveColor");
            new Shader("KSP/Emissive/Specular", "_MainTex", "_Color", "_EmissiveColor");
            new Shader("KSP/Particles/Additive", "_MainTex", "_TintColor");
            new Shader("KSP/Alpha/Translucent", "_MainTex", "_Color");
            new Shader("Waterfall/Billboard (Additive)", "_MainTex", "_TintColor", "_Brightness");
            new Shader("Scatterer/sunFlare", "sunFlare", "sunSpikes", "sunGhost1", "sunGhost2", "sunGhost3", "flareColor");
        }

        /// <summary>
        /// Creates a child GameObject that keeps its local placement (SetParent with false). Its
        /// MeshFilter holds an empty mesh of the same name, and its MeshRenderer takes the given
        /// materials. With no materials passed, the renderer gets an empty material array.
        /// </summary>
        public static MeshRenderer AddRenderer(string name, Transform parent, params Material[] materials)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            MeshRenderer ren = go.AddComponent<MeshRenderer>();
            ren.sharedMaterials = materials;
            return ren;
        }

        /// <summary>
        /// Creates each [KSPAddon] class of the plug-in's assembly on a new GameObject.
        /// </summary>
        public static void StartAddons()
        {
            // Every type in the assembly that carries KSPAddon directly (inherited attributes are
            // not counted) is added as a component in GetTypes order. Startup and once are not
            // read, so each addon is created whatever the loaded scene.
            foreach (Type type in typeof(ProceduralLensFlareController).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(KSPAddon), false).Any())
                {
                    new GameObject(type.Name).AddComponent(type);
                }
            }
        }
    }
}
