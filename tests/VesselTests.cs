/*
 * Tests for the vessel polisher, using parts added under the example vessel. Light-part lenses get
 * an HDR emissive colour through a property block. That colour follows the live light, the PAW
 * colour and the blink state, and is dropped when the light goes dark. Baked and stock flares on
 * light parts are stripped and come back when their toggles go off. An EVA headlamp's glow gets a
 * cloned additive material while the lamp is on. Part death drops a part's hook at once.
 * Destroying the controller must undo every change.
 */
using System.Linq;
using KSP.UI.Screens;
using ProceduralLensFlares.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Jobs 10, 11 and 13 and the vessel half of job 12: light part lenses, stripped flares, EVA
    /// helmet lamps, the vessel Debug tools, and the scene's end.
    /// </summary>
    public class VesselTests
    {
        /// <summary>
        /// BuildVessel refills these fields on each start that uses it.
        /// </summary>
        private MeshRenderer _waterfall;
        private MeshRenderer _flareRenderer;
        private Flare _flare;
        private LensFlare _lensFlare;
        private MeshRenderer _engineWaterfall;
        private Part _kerbal;
        private Light _headlamp;
        private MeshRenderer _lampGlow;
        private Material _lampMaterial;

        private static Color LensEmissive(Renderer lens)
        {
            // The lens colour is set through a property block, so it is read back from the block
            // rather than from the material.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            lens.GetPropertyBlock(block);
            return block.GetColor("_EmissiveColor");
        }

        private static Part AddPart(GameScene g, string name)
        {
            // The part is registered in vessel.parts as well as in the hierarchy, because a part
            // only in the hierarchy may not be found.
            Part part = new GameObject(name).AddComponent<Part>();
            part.transform.SetParent(g.Vessel.transform, false);
            g.Vessel.parts.Add(part);
            return part;
        }

        /// <summary>
        /// Flares on the example's light part, an engine part with a light and a Waterfall plume,
        /// and an EVA kerbal whose headlamp lights a lamp sprite without _TintColor.
        /// </summary>
        private void BuildVessel(GameScene g)
        {
            // A Waterfall billboard on the light part, which is expected to be stripped.
            _waterfall = GameScene.AddRenderer("wfBillboard", g.LightPart.transform, new Material(Shader.Find("Waterfall/Billboard (Additive)")));
            _flareRenderer = GameScene.AddRenderer("lampFlare", g.LightPart.transform, new Material(Shader.Find("KSP/Particles/Additive")));
            // The spotlight gets a Flare asset and a LensFlare component, the two stock flare
            // kinds on a Light.
            _flare = new Flare();
            g.Spotlight.flare = _flare;
            _lensFlare = g.Spotlight.gameObject.AddComponent<LensFlare>();

            Part engine = AddPart(g, "engine");
            // The engine part has a lit ModuleLight and an engine module; its Waterfall plume is
            // expected to stay enabled.
            engine.gameObject.AddComponent<ModuleLight>().isOn = true;
            engine.gameObject.AddComponent<ModuleEnginesFX>();
            _engineWaterfall = GameScene.AddRenderer("plume", engine.transform, new Material(Shader.Find("Waterfall/Billboard (Additive)")));

            _kerbal = AddPart(g, "kerbalEVA");
            _kerbal.gameObject.AddComponent<KerbalEVA>();
            // A spot headlamp under the kerbal lights a glow renderer whose material has no
            // _TintColor.
            _headlamp = new GameObject("headlamp").AddComponent<Light>();
            _headlamp.type = LightType.Spot;
            _headlamp.transform.SetParent(_kerbal.transform, false);
            _lampMaterial = new Material(Shader.Find("KSP/Alpha/Translucent"));
            _lampGlow = GameScene.AddRenderer("glow", _headlamp.transform, _lampMaterial);
        }

        [Fact]
        public void LensFollowsTheLiveLight()
        {
            var s = Play.Start();
            // The lens colour is the PAW colour times the boost: PAW 1 at the default boost gives
            // 6; PAW 0.5 gives 3 later in this test; PAW 1 with the slider at 3 gives 3 in the tab
            // test.
            Assert.Equal(new Color(6f, 6f, 6f, 1f), LensEmissive(s.Lens));

            s.Spotlight.enabled = false;
            Play.Frames(1);
            // A disabled light removes the property block instead of writing black.
            Assert.False(s.Lens.HasPropertyBlock());

            // Casting off and no visible light: the lens glows at the PAW colour until it blinks off.
            s.ModuleLight.castLight = false;
            s.ModuleLight.lightR = s.ModuleLight.lightG = s.ModuleLight.lightB = 0.5f;
            Play.Frames(1);
            Assert.Equal(new Color(3f, 3f, 3f, 1f), LensEmissive(s.Lens));
            s.ModuleLight.isBlinking = true;
            s.ModuleLight.blinkState = false;
            Play.Frames(1);
            // A blinking light in its off phase also removes the block.
            Assert.False(s.Lens.HasPropertyBlock());

            s.Spotlight.enabled = true;
            Play.Frames(1);
            Assert.True(s.Lens.HasPropertyBlock());
            Play.AltF8();
            Play.Click("Vessel");
            Play.Click("Boost Light Part Lenses (Syncs w/ PAW)");
            Play.Frames(1);
            // Turning the lens boost off removes the block, even while the light is lit.
            Assert.False(s.Lens.HasPropertyBlock());
        }

        [Fact]
        public void FlaresAreStrippedAndComeBackWhenTheStripTogglesGoOff()
        {
            Play.Start(setUp: BuildVessel);
            Assert.False(_waterfall.enabled);
            Assert.Null(_lensFlare.GetComponent<Light>().flare);
            Assert.False(_flareRenderer.enabled);
            Assert.False(_lensFlare.enabled);
            // The engine's plume is not on a light part, so it stays enabled.
            Assert.True(_engineWaterfall.enabled);
            Play.AltF8();
            Play.Click("Debug");
            // Two light parts (the example one and the engine), one Waterfall flare, three stock
            // flares and one EVA kerbal.
            Assert.True(Play.Shows("Lights:2 | WF:1 | StockFlares:3 | EVA:1"));

            Play.Click("Vessel");
            Play.Click("Strip Waterfall Baked Flares on Light Parts");
            Play.Click("Strip Stock Flares on Light Parts & Gear");
            Play.Frames(1);

            // Turning the strip toggles off restores each renderer, the Light's flare and the
            // LensFlare, with no property block left behind.
            Assert.True(_waterfall.enabled);
            Assert.False(_waterfall.HasPropertyBlock());
            Assert.Same(_flare, _lensFlare.GetComponent<Light>().flare);
            Assert.True(_lensFlare.enabled);
            Assert.True(_flareRenderer.enabled);
            Assert.False(_flareRenderer.HasPropertyBlock());
        }

        [Fact]
        public void EvaLampGlowsThroughAClonedAdditiveMaterialWhileTheHeadlampIsOn()
        {
            Play.Start(setUp: BuildVessel);
            Material glowing = _lampGlow.sharedMaterial;
            // The glow gets a clone switched to the additive shader with a tint of 4 and alpha
            // 0.5, leaving the original material unchanged.
            Assert.NotSame(_lampMaterial, glowing);
            Assert.Equal("KSP/Particles/Additive", glowing.shader.name);
            Assert.Equal(new Color(4f, 4f, 4f, 0.5f), glowing.GetColor("_TintColor"));

            _headlamp.enabled = false;
            Play.Frames(1);
            // With the headlamp off, the original material returns.
            Assert.Same(_lampMaterial, _lampGlow.sharedMaterial);

            _headlamp.enabled = true;
            Play.Frames(1);
            // Turning the headlamp back on reuses the same clone rather than making a new one.
            Assert.Same(glowing, _lampGlow.sharedMaterial);
            // onPartDie is handled during the Fire call: the material is restored and the hook
            // dropped without waiting a frame.
            GameEvents.onPartDie.Fire(_kerbal);
            Assert.Same(_lampMaterial, _lampGlow.sharedMaterial);
            Assert.Equal(0, Play.Controller.GetComponent<VesselLightingPolisher>().HookedEVACount);
        }

        [Fact]
        public void PartDeathDropsItsHook()
        {
            var s = Play.Start();
            var polisher = Play.Controller.GetComponent<VesselLightingPolisher>();
            Assert.Equal(1, polisher.HookedLightPartCount);

            GameEvents.onPartDie.Fire(s.LightPart);

            Assert.Equal(0, polisher.HookedLightPartCount);
        }

        [Fact]
        public void VesselTabChangeRescansOnTheNextUpdate()
        {
            var s = Play.Start();
            // A light part added after the start is not hooked until a rescan.
            Part second = AddPart(s, "spotLight2");
            second.gameObject.AddComponent<ModuleLight>().isOn = true;
            Play.AltF8();
            Play.Click("Vessel");

            // Any Vessel-tab change triggers a rescan on the next update, which picks up the
            // second part; the lens then shows PAW 1 × 3 = 3.
            Play.Slide("Light Lens HDR Boost", 3f);
            Play.Frames(1);

            Assert.Equal(2, Play.Controller.GetComponent<VesselLightingPolisher>().HookedLightPartCount);
            Assert.Equal(new Color(3f, 3f, 3f, 1f), LensEmissive(s.Lens));
        }

        [Fact]
        public void DebugTabRescansAndLogsTheVesselHooks()
        {
            var s = Play.Start();
            Play.AltF8();
            Play.Click("Debug");
            // This ModuleLight is left unlit, yet the rescan still counts it.
            AddPart(s, "spotLight2").gameObject.AddComponent<ModuleLight>();

            Play.Click("Rescan Vessels");
            Play.Frames(1);
            Assert.True(Play.Shows("Lights:2 | WF:0 | StockFlares:0 | EVA:0"));
            Assert.True(Play.Shows("Rescanned loaded vessel lights & EVA."));

            string log = Play.Log(() => Play.Click("Log Vessel Hooks"));
            Assert.Contains("[ProceduralLensFlares] === v1.0.0 Vessel Light Hook Summary ===", log);
            Assert.Contains("Hooked LightParts=2 | WaterfallFlares=0 | StockFlares=0 | EVAKerbals=0", log);
            // The example light part at PAW 1 and live factor 1 gives a conditioned HDR colour of
            // 6, with one light and one lens found.
            Assert.Contains("Part 'spotLight1' isOn=True PAW=(1.00,1.00,1.00) LiveFac=1.00 CondHDR=(6.00,6.00,6.00) | Lights=1 Lenses=1", log);
            Assert.True(Play.Shows("Wrote vessel light summary to KSP.log"));
        }

        [Fact]
        public void SceneEndTakesEverythingBackToHowItWasBeforeTheStart()
        {
            // The runway material is captured inside setUp, before the polisher swaps it.
            Material runwayMaterial = null;
            var s = Play.Start(setUp: g =>
            {
                BuildVessel(g);
                runwayMaterial = g.RunwayLight.sharedMaterial;
            });
            // The sun flare's original texture, to check that the same instance comes back.
            Texture sunFlare = s.SunFlare.texturesDictionary.Values.First();
            // Lets time pass so that the night swap of the runway material has happened before the
            // check.
            Play.Frames(1, 0.5f);
            Assert.NotSame(runwayMaterial, s.RunwayLight.sharedMaterial);

            // Destroying the controller's object ends the scene, and every hook, buffer, button
            // and swapped material must be undone a frame later.
            Object.Destroy(Play.Controller.gameObject);
            Play.Frames(1);

            Assert.Empty(s.FlightCamera.GetCommandBuffers(CameraEvent.AfterHaloAndLensFlares));
            Assert.Empty(s.FlightCamera.GetCommandBuffers(CameraEvent.AfterForwardAlpha));
            Assert.Null(s.FlightCamera.GetComponent<LensFlareCommandHook>());
            Assert.Empty(ApplicationLauncher.Instance.Buttons);
            Assert.Same(runwayMaterial, s.RunwayLight.sharedMaterial);
            Assert.Same(sunFlare, s.SunFlareMaterial.GetTexture("sunFlare"));
            Assert.Equal(new Vector4(1f, 0.8f, 0.6f, 0.7f), s.SunFlareMaterial.GetVector("flareColor"));
            Assert.True(s.Sun.scaledBody.GetComponent<Renderer>().enabled);
            Assert.False(s.Lens.HasPropertyBlock());
            Assert.True(_waterfall.enabled);
            Assert.True(_flareRenderer.enabled);
            Assert.Same(_flare, s.Spotlight.flare);
            Assert.True(_lensFlare.enabled);
            Assert.Same(_lampMaterial, _lampGlow.sharedMaterial);
        }
    }
}
