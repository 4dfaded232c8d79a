/*
 * Tests for the sun side of the world polisher. They find the baked sun textures by name and
 * sample their brightness along rays from the centre, both before and after a spike-count change.
 * With HDR off, the sky mod's sun flare material gets the baked textures. With HDR on, it gets
 * clear textures, and an extra command buffer draws each rendering flare and composites it.
 * Switching the override off must restore the original textures and flare colour, whichever
 * settings form the originals came from, and must show the scaled sun again.
 */
using System.Linq;
using ProceduralLensFlares.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Jobs 7 and 8: the baked sun textures, the sky mod's sun flare override and restore, the
    /// hidden scaled sun, and the HDR sun buffer.
    /// </summary>
    public class SunTests
    {
        /// <summary>
        /// Single fails if the name matches no texture or several, so a rebake must reuse the
        /// existing texture rather than add one.
        /// </summary>
        private static Texture2D Baked(string name)
        {
            return Resources.FindObjectsOfTypeAll<Texture2D>().Single(t => t.name == name);
        }

        private static float Light(Texture2D tex, float degrees, float radius)
        {
            float rad = degrees * Mathf.Deg2Rad;
            // Maps a polar position onto the texture, with radius 1 reaching the edge: at 45
            // degrees and radius 0.3 the offset is 0.3 × 255.5 × 0.7071 ≈ 54.2, giving pixel (309,
            // 309), while radius 0 gives (255, 255).
            Color c = tex.GetPixel((int)(255.5f + radius * 255.5f * Mathf.Cos(rad)), (int)(255.5f + radius * 255.5f * Mathf.Sin(rad)));
            return c.r + c.g + c.b;
        }

        [Fact]
        public void SunTexturesAreBakedAndRebakedForAnotherSpikeCount()
        {
            Play.Start();
            Texture2D core = Baked("PLF_SunCoreHDR_512");
            Texture2D spikes = Baked("PLF_SunSpikesHDR_512");
            // Core brightness must fall steadily from the centre outward.
            Assert.True(Light(core, 0f, 0f) > Light(core, 0f, 0.1f));
            Assert.True(Light(core, 0f, 0.1f) > Light(core, 0f, 0.5f));
            // Sampled with the default spike count, for comparison after switching to four points.
            float diagonalWithSix = Light(spikes, 45f, 0.3f);

            Play.AltF8();
            Play.Click("World");
            Play.Click("4-Pt");
            Play.Frames(2, 0.1f);

            Assert.Equal(4, Play.Controller.SunSpikeCount);
            // spikes was captured before the change, so these reads prove the same texture was
            // rebaked in place; with four points the diagonal must also be over twice as bright as
            // the horizontal.
            Assert.True(Light(spikes, 45f, 0.3f) > diagonalWithSix);
            Assert.True(Light(spikes, 45f, 0.3f) > 2f * Light(spikes, 0f, 0.3f));
        }

        [Fact]
        public void HookedFlareMaterialGetsTheBakedTexturesAndWhiteFlareColor()
        {
            // With HDR off, the flare and spikes take the baked textures, ghost1 is cleared, and
            // the flare colour turns white while keeping alpha 0.7.
            var s = Play.Start(hdr: false);
            Material m = s.SunFlareMaterial;

            Assert.Equal(1, Play.Controller.WorldPolisher.HookedSunflareCount);
            Assert.Equal("PLF_SunCoreHDR_512", m.GetTexture("sunFlare").name);
            Assert.Equal("PLF_SunSpikesHDR_512", m.GetTexture("sunSpikes").name);
            Assert.Equal("PLF_ClearBlackTex", m.GetTexture("sunGhost1").name);
            Assert.Equal(new Vector4(1f, 1f, 1f, 0.7f), m.GetVector("flareColor"));

            Play.AltF8();
            Play.Click("World");
            Play.Click("Suppress Scatterer Built-In Ghosts");
            Play.Frames(2, 0.1f);
            // Switching ghost suppression off restores the original ghost1 texture.
            Assert.Equal("Ghost1", m.GetTexture("sunGhost1").name);

            // With HDR on, flare and spikes become clear textures and the flare colour keeps its
            // original value.
            s = Play.Start();
            Play.Frames(1, 0.5f);
            Assert.Equal("PLF_ClearBlackTex", s.SunFlareMaterial.GetTexture("sunFlare").name);
            Assert.Equal("PLF_ClearBlackTex", s.SunFlareMaterial.GetTexture("sunSpikes").name);
            Assert.Equal(new Vector4(1f, 0.8f, 0.6f, 0.7f), s.SunFlareMaterial.GetVector("flareColor"));
        }

        [Theory]
        [InlineData("settingsV2", "v2a", "v2b")]
        [InlineData("settingsV1", "sunFlare", "sunSpikes")]
        [InlineData("keywords", "decoyflare", "decoyspikes")]
        public void OverrideOffRestoresTheOriginalTexturesAndFlareColor(string source, string flare, string spikes)
        {
            var s = Play.Start(hdr: false, setUp: g =>
            {
                // The texture dictionary is replaced by six named textures keyed by their full
                // GameData path.
                g.SunFlare.texturesDictionary.Clear();
                foreach (string file in new[] { "decoyflare", "decoyspikes", "sunFlare", "sunSpikes", "v2a", "v2b" })
                {
                    g.SunFlare.texturesDictionary["GameData/Scatterer/sunflares/stock/" + file + ".png"] = new Texture2D(8, 8) { name = file };
                }
                // The settingsV1 case keeps the scene's default settings; the other cases clear
                // them.
                if (source == "settingsV1") return;
                g.SunFlare.settingsV1 = null;
                if (source == "settingsV2")
                {
                    g.SunFlare.syntaxVersion = 2;
                    g.SunFlare.settingsV2 = new SunFlare.SettingsV2();
                    // These paths lack the GameData prefix, yet the test expects them to resolve
                    // to the dictionary entries keyed with it.
                    g.SunFlare.settingsV2.flares.Add(new SunFlare.FlareElement { texture = "Scatterer/sunflares/stock/v2a.png" });
                    g.SunFlare.settingsV2.flares.Add(new SunFlare.FlareElement { texture = "Scatterer/sunflares/stock/v2b.png" });
                }
            });
            // The override is on from the start, so the originals must have been recorded before
            // the swap.
            Assert.Equal("PLF_SunCoreHDR_512", s.SunFlareMaterial.GetTexture("sunFlare").name);

            Play.AltF8();
            Play.Click("World");
            Play.Click("Override Scatterer Sunflare (HDR)");
            Play.Frames(2, 0.1f);

            Assert.Equal(flare, s.SunFlareMaterial.GetTexture("sunFlare").name);
            Assert.Equal(spikes, s.SunFlareMaterial.GetTexture("sunSpikes").name);
            Assert.Equal(new Vector4(1f, 0.8f, 0.6f, 0.7f), s.SunFlareMaterial.GetVector("flareColor"));
        }

        [Fact]
        public void ScaledSunIsHiddenOnlyWhileAFlareIsHooked()
        {
            var s = Play.Start();
            Renderer scaledSun = s.Sun.scaledBody.GetComponent<Renderer>();
            // The scaled sun is hidden while a flare is hooked and shows again once the override
            // is off.
            Assert.False(scaledSun.enabled);

            Play.AltF8();
            Play.Click("World");
            Play.Click("Override Scatterer Sunflare (HDR)");
            Play.Frames(1);
            Assert.True(scaledSun.enabled);

            s = Play.Start(setUp: g =>
            {
                // Destroying the flare and its material before the start leaves nothing to hook,
                // so the scaled sun is never hidden.
                Object.Destroy(g.SunFlare.gameObject);
                Object.Destroy(g.SunFlareMaterial);
            });
            Assert.Equal(0, Play.Controller.WorldPolisher.HookedSunflareCount);
            Assert.True(s.Sun.scaledBody.GetComponent<Renderer>().enabled);
        }

        [Fact]
        public void HdrSunBufferDrawsEachActiveFlareAndCompositesWithPass16()
        {
            var s = Play.Start(setUp: g =>
            {
                foreach (bool rendering in new[] { true, false })
                {
                    SunFlare other = new GameObject("SunFlare" + rendering).AddComponent<SunFlare>();
                    other.sunflareMaterial = new Material(Shader.Find("Scatterer/sunFlare")) { name = "sunFlare" + rendering };
                    other.screenMesh = new Mesh { name = "screen" + rendering };
                    other.flareRendering = rendering;
                }
                // A material with the flare shader but no SunFlare owning it.
                new Material(Shader.Find("Scatterer/sunFlare")) { name = "loadedWithoutOwner" };
            });

            CommandBuffer sun = s.FlightCamera.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Single();

            // Four hooks: the scene's own material, the two extra flares' materials and the
            // ownerless one.
            Assert.Equal(4, Play.Controller.WorldPolisher.HookedSunflareCount);
            Assert.Equal("ProceduralLensFlares_SunFlight", sun.name);
            // Only flares with flareRendering set get a draw call, so the non-rendering flare and
            // the ownerless material draw nothing.
            Assert.Equal(new[] { "DrawMesh SunFlareScreenMesh with sunFlare", "DrawMesh screenTrue with sunFlareTrue" }, sun.Entries.Where(e => e.StartsWith("DrawMesh")));
            Assert.Contains("Blit _PLF_SunCapture -> CameraTarget pass 16", sun.Entries);
        }
    }
}
