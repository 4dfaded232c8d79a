/*
 * Integration tests for the launch-site half of the world polisher. Each test builds extra
 * renderers through BuildSite before Play.Start. It then either reads the materials and renderer
 * states that the polisher leaves behind, or drives the window with Alt+F8, tab clicks, toggles
 * and sliders and checks the result a frame later. The captured originals let the tests prove two
 * things: materials are cloned rather than edited in place, and switching off (or daylight) puts
 * the exact same instances back.
 */
using System.Linq;
using ProceduralLensFlares.Example;
using UnityEngine;
using Xunit;

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Job 9 and the world half of job 12: launch-site lights take their roles and night colours,
    /// beacon flares give way to bulbs, runway sprites are sharpened, and the originals return.
    /// </summary>
    public class SiteLightTests
    {
        /// <summary>
        /// BuildSite refills these on every Play.Start, so a test that starts twice sees only the
        /// second scene's renderers and originals.
        /// </summary>
        private MeshRenderer _glideslope;
        private MeshRenderer _window;
        private MeshRenderer _beacon;
        private MeshRenderer _sprite;
        private MeshRenderer _partWindow;
        /// <summary>
        /// Shared materials captured before the polisher runs, in the order runway, glideslope,
        /// sprite, window, beacon, part window; tests index into it, and the loop in the day test
        /// relies on the first five matching that order.
        /// </summary>
        private Material[] _originals;

        private void BuildSite(GameScene g)
        {
            Transform site = g.Site.transform;
            // The extra runway renderers are parented beside the example's runway light, so they
            // share its parent.
            Transform runway = g.RunwayLight.transform.parent;
            Material window = new Material(Shader.Find("KSP/Emissive/Diffuse"));
            window.SetColor("_EmissiveColor", new Color(0.8f, 0.6f, 0.4f, 1f));
            // Column x has brightness x/15 in every row, so column 15 is 1, column 12 is 0.8 and
            // column 7 is about 0.47; the tightness test reads these columns back after
            // sharpening.
            Texture2D atlas = new Texture2D(16, 16) { name = "runway_lights_atlas" };
            for (int x = 0; x < 16; x++)
            {
                for (int y = 0; y < 16; y++) atlas.SetPixel(x, y, new Color(x / 15f, x / 15f, x / 15f, 1f));
            }
            Material sprite = new Material(Shader.Find("KSP/Particles/Additive"));
            sprite.mainTexture = atlas;

            _glideslope = GameScene.AddRenderer("glideslope_light", runway, new Material(Shader.Find("KSP/Emissive/Diffuse")));
            _sprite = GameScene.AddRenderer("runway_sprite", runway, sprite);
            _window = GameScene.AddRenderer("window_lights", new GameObject("VAB").transform, window);
            // The window sits under its own VAB object, which is then moved under the site, so
            // there is a parent between the window and the site root.
            _window.transform.parent.SetParent(site, false);
            _beacon = GameScene.AddRenderer("fx_flare", site, new Material(Shader.Find("KSP/Particles/Additive")));
            // A window inside a Part under the site, using a copy of the building material, checks
            // that part lights are left alone at night.
            Part part = new GameObject("part").AddComponent<Part>();
            part.transform.SetParent(site, false);
            _partWindow = GameScene.AddRenderer("window", part.transform, new Material(window));
            _originals = new[] { g.RunwayLight, _glideslope, _sprite, _window, _beacon, _partWindow }.Select(r => r.sharedMaterial).ToArray();
        }

        /// <summary>
        /// Compares each channel to four decimal places, because HDR colours come from float
        /// products.
        /// </summary>
        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 4);
            Assert.Equal(expected.g, actual.g, 4);
            Assert.Equal(expected.b, actual.b, 4);
            Assert.Equal(expected.a, actual.a, 4);
        }

        private static GameObject Bulb(Renderer beacon)
        {
            // Single fails unless exactly one PLF_HDRBulb exists under the beacon, counting
            // inactive children through the true argument.
            return beacon.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.gameObject).Single(go => go.name == "PLF_HDRBulb");
        }

        [Fact]
        public void AtNightEachLightTakesItsRoleAndColour()
        {
            var s = Play.Start(setUp: BuildSite);
            Play.AltF8();
            Play.Click("Debug");

            // Three runway renderers (the example light, the glideslope and the sprite), one
            // building window and one beacon; the window inside the Part is not counted.
            Assert.True(Play.Shows("Sun:1 | Rwy:3 | Bldgs:1 | Beacons:1"));
            AssertColor(new Color(3.75f, 3.6f, 3.3f, 1f), s.RunwayLight.sharedMaterial.GetColor("_EmissiveColor"));
            AssertColor(new Color(11f, 10.56f, 9.46f, 1f), _glideslope.sharedMaterial.GetColor("_EmissiveColor"));
            // The building window is dimmed by 0.75 on a cloned material: 0.8, 0.6, 0.4 become
            // 0.6, 0.45, 0.3, while the original material keeps its colour.
            AssertColor(new Color(0.8f * 0.75f, 0.6f * 0.75f, 0.4f * 0.75f, 1f), _window.sharedMaterial.GetColor("_EmissiveColor"));
            Assert.NotSame(_originals[3], _window.sharedMaterial);
            AssertColor(new Color(0.8f, 0.6f, 0.4f, 1f), _originals[3].GetColor("_EmissiveColor"));

            // The beacon's own renderer is switched off, and a collider-less bulb child glows in
            // its place at red 20, with green and blue at 0.43 and 0.39 of that.
            Assert.False(_beacon.enabled);
            GameObject bulb = Bulb(_beacon);
            Assert.True(bulb.activeSelf);
            Assert.Null(bulb.GetComponent<Collider>());
            AssertColor(new Color(20f, 0.43f * 20f, 0.39f * 20f, 1f), bulb.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissiveColor"));

            Assert.Same(_originals[5], _partWindow.sharedMaterial);
            AssertColor(new Color(0.8f, 0.6f, 0.4f, 1f), _partWindow.sharedMaterial.GetColor("_EmissiveColor"));
        }

        [Fact]
        public void TightnessSliderRebuildsTheRunwayAtlasFromTheCapturedSprite()
        {
            Play.Start(setUp: BuildSite);
            Texture2D sharpened = (Texture2D)_sprite.sharedMaterial.mainTexture;
            // With the default tightness, column 15 stays at 1, column 12 keeps some light and
            // column 7 is cut to exactly 0.
            Assert.Equal(1f, sharpened.GetPixel(15, 3).r, 4);
            Assert.True(sharpened.GetPixel(12, 3).r > 0.01f);
            Assert.Equal(0f, sharpened.GetPixel(7, 3).r);

            Play.AltF8();
            Play.Click("World");
            Play.Click("Replace Stock Flares (Beacons / Runway)");
            // Tightness 4 rebuilds the same texture object from the captured sprite: column 12 now
            // drops to 0 while column 15 stays at 1.
            Play.Slide("Sprite Tightness", 4f);
            Play.Frames(1);

            Assert.Same(sharpened, _sprite.sharedMaterial.mainTexture);
            Assert.Equal(1f, sharpened.GetPixel(15, 3).r, 4);
            Assert.Equal(0f, sharpened.GetPixel(12, 3).r);
            // Turning the flare replacement off gives the beacon its renderer back and hides the
            // bulb.
            Assert.True(_beacon.enabled);
            Assert.False(Bulb(_beacon).activeSelf);
        }

        [Fact]
        public void ByDayAndWithTheOverhaulOffTheOriginalMaterialsReturn()
        {
            // By day nothing is swapped, and the bulb exists but stays inactive.
            Play.Start(night: false, setUp: BuildSite);
            Assert.Same(_originals[1], _glideslope.sharedMaterial);
            Assert.Same(_originals[2], _sprite.sharedMaterial);
            Assert.Same(_originals[3], _window.sharedMaterial);
            Assert.False(Bulb(_beacon).activeSelf);

            // A second start rebuilds the site at night, so every field now refers to the new
            // scene.
            var s = Play.Start(setUp: BuildSite);
            Assert.NotSame(_originals[3], _window.sharedMaterial);
            Play.AltF8();
            Play.Click("World");
            Play.Click("Overhaul Site & Airfield Emissives");
            Play.Frames(1);

            // The first five originals pair by index with these renderers.
            Renderer[] lights = { s.RunwayLight, _glideslope, _sprite, _window, _beacon };
            for (int i = 0; i < lights.Length; i++)
            {
                Assert.Same(_originals[i], lights[i].sharedMaterial);
                Assert.True(lights[i].enabled);
            }
            Assert.False(Bulb(_beacon).activeSelf);
        }

        [Fact]
        public void DebugTabRescansTheSceneAndLogsTheWorldHooks()
        {
            var s = Play.Start();
            Play.AltF8();
            Play.Click("Debug");
            Assert.True(Play.Shows("Rwy:1 | Bldgs:0"));

            // A building window added after the start is not counted until Rescan Scene runs.
            MeshRenderer office = GameScene.AddRenderer("office_window", s.Site.transform, new Material(Shader.Find("KSP/Emissive/Diffuse")));
            Play.Click("Rescan Scene");
            Play.Frames(1);
            Assert.True(Play.Shows("Rwy:1 | Bldgs:1"));
            Assert.True(Play.Shows("Rescanned Scatterer & site lights."));

            // Play.Log returns the log text written while the click runs.
            string log = Play.Log(() => Play.Click("Log World Hooks"));
            Assert.Contains("[ProceduralLensFlares] === v1.0.0 World Hook Summary ===", log);
            Assert.Contains("Scene=FLIGHT | Body=Kerbin", log);
            Assert.Contains("KSCNight=1.00", log);
            Assert.Contains("SunHooks=1 (AdditiveCapture=True) | ScaledSunRens=1 | Runway=1 | Buildings=1 | Beacons=0", log);

            // The clone made for the office window by the rescan; after the renderer is destroyed
            // and the scene rescanned, the clone is destroyed too, which Unity's == reports as
            // null.
            Material clone = office.sharedMaterial;
            UnityEngine.Object.Destroy(office.gameObject);
            Play.Frames(1);
            Play.Click("Rescan Scene");
            Play.Frames(1);
            Assert.True(Play.Shows("Rwy:1 | Bldgs:0"));
            Assert.True(clone == null);
        }
    }
}
