/*
 * Starts a play session through Play and checks the command buffer that the flare code attaches to
 * a camera: which camera event holds it, its name, the pass of every material Blit and the sizes
 * of its temporary targets. Buffers are looked up by name prefix at one event, leaving out any
 * whose name contains Sun, and pass numbers are read from the stub's recorded text. Clicks and
 * slides go through Play, and Play.Frames runs frames so that changes reach the buffer and the
 * material. Material values come from the one material that uses the Hidden/ProceduralLensFlares
 * shader.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Jobs 5 and 6: the camera hook records the flare pipeline at the chosen stage, follows the
    /// window, and moves to the planetarium or scaled camera in map view.
    /// </summary>
    public class FlareTests
    {
        /// <summary>
        /// SingleOrDefault gives null when no flare buffer is at that event, which the tests use to
        /// check removal, and throws if there are two, so a doubled hook fails the test.
        /// </summary>
        private static CommandBuffer FlareBuffer(Camera cam, CameraEvent evt)
        {
            return cam.GetCommandBuffers(evt).SingleOrDefault(b => b.name.StartsWith("ProceduralLensFlares_") && !b.name.Contains("Sun"));
        }

        private static int[] Passes(CommandBuffer buffer)
        {
            // Only material Blits record a trailing pass N, so other entries drop out: Blit
            // _PLF_Lum64 -> _PLF_Lum16 pass 1 gives 1.
            return buffer.Entries.Select(e => Regex.Match(e, @"pass (\d+)$")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        private static Material FlareMaterial
        {
            // Single throws on none or on more than one, so every read also checks that exactly
            // one flare material exists.
            get { return Resources.FindObjectsOfTypeAll<Material>().Single(m => m.shader.name == "Hidden/ProceduralLensFlares"); }
        }

        [Fact]
        public void FlightCameraHoldsTheFlarePipelineInOrder()
        {
            var s = Play.Start();

            CommandBuffer buffer = FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares);

            Assert.Equal("ProceduralLensFlares_Flight", buffer.name);
            // The whole ordered list is compared, so adding, dropping or reordering any material
            // Blit fails this test.
            Assert.Equal(new[] { 0, 1, 1, 1, 2, 3, 4, 4, 4, 4, 4, 4, 4, 4, 5, 6, 6, 6, 7, 8, 9, 10, 11, 12, 13 }, Passes(buffer));
            Assert.Contains("Blit _PLF_Lum64 -> _PLF_Lum16 pass 1", buffer.Entries);
            // The half target follows the camera's size: the resize test expects 640x360 for a
            // 1280x720 camera.
            Assert.Contains("GetTemporaryRT _PLF_FlareHalf 960x540 Bilinear DefaultHDR", buffer.Entries);
        }

        [Fact]
        public void DebugTabMovesTheBufferAndChangesTheComposite()
        {
            var s = Play.Start();
            Play.AltF8();
            Play.Click("Debug");

            Play.Click("BeforeImgFX");
            Play.Frames(1);
            Assert.Null(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));
            Assert.NotNull(FlareBuffer(s.FlightCamera, CameraEvent.BeforeImageEffects));

            Play.Click("Post-TUFX");
            Play.Frames(1);
            Assert.Null(FlareBuffer(s.FlightCamera, CameraEvent.BeforeImageEffects));
            // This buffer object is kept and read again after later clicks, so those modes are
            // expected to re-record the same CommandBuffer rather than attach a new one.
            CommandBuffer buffer = FlareBuffer(s.FlightCamera, CameraEvent.AfterImageEffects);

            Play.Click("Buffer Only");
            Play.Frames(1);
            Assert.Equal(15, Passes(buffer).Last());
            Assert.DoesNotContain(13, Passes(buffer));

            Play.Click("HDR Map");
            Play.Frames(1);
            Assert.Equal(new[] { 0, 1, 1, 1, 2, 14 }, Passes(buffer));
            Assert.True(Play.Shows("Gray<1 | Cyan 1-2.5"));
        }

        [Fact]
        public void BufferLeavesTheCameraWithoutEnableHdrOrTufx()
        {
            var s = Play.Start();
            Play.AltF8();
            Play.Click("Enable Lens Flares (Alt+F8)");
            Play.Frames(1);
            Assert.False(Play.Controller.EffectEnabled);
            Assert.Null(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));

            Play.Click("Enable Lens Flares (Alt+F8)");
            Play.Frames(1);
            Assert.NotNull(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));
            // Turning HDR off on a camera that is already hooked is expected to take the buffer
            // away on the next frame.
            s.FlightCamera.allowHDR = false;
            Play.Frames(1);
            Assert.Null(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));

            s = Play.Start(tufx: false);
            Assert.Null(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));
        }

        [Fact]
        public void ResizedCameraRebuildsWithTheNewSizes()
        {
            var s = Play.Start();
            s.FlightCamera.pixelWidth = 1280;
            s.FlightCamera.pixelHeight = 720;

            Play.Frames(1);

            CommandBuffer buffer = FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares);
            Assert.Contains("GetTemporaryRT _PLF_FlareHalf 640x360 Bilinear DefaultHDR", buffer.Entries);
            Assert.Contains("GetTemporaryRT _PLF_GhostD4 40x22 Bilinear DefaultHDR", buffer.Entries);
            // Worked numbers at 1280x720: the quarter size is 320x180, giving (1/320, 1/180, 320,
            // 180); 40x22 is the size divided by 32 with the fraction dropped, as 720/32 = 22.5
            // gives 22.
            Assert.Equal(new Vector4(1f / 320, 1f / 180, 320, 180), FlareMaterial.GetVector("_QuarterTexelSize"));
        }

        [Fact]
        public void SliderValueIsOnTheMaterialTheNextFrame()
        {
            Play.Start();
            Play.AltF8();

            Play.Slide("Base HDR Threshold", 6f);
            Play.Frames(1);
            Play.Click("Streaks");
            Play.Slide("Streak Angle", 90f);
            Play.Frames(1);

            Assert.Equal(6f, FlareMaterial.GetFloat("_Threshold"));
            Vector4 axis = FlareMaterial.GetVector("_StreakAxis");
            // Compared to five places, since a 90-degree axis only comes within float rounding of
            // (0, 1).
            Assert.Equal(0f, axis.x, 5);
            Assert.Equal(1f, axis.y, 5);
        }

        [Fact]
        public void DebugTabShowsTheExposureReadBackFromTheGpu()
        {
            Play.Start();
            Play.AltF8();
            Play.Click("Debug");
            Assert.True(Play.Shows("[Flt] Lum:0.450 | Thresh:3.00 | Lit:0% | HDR:OK"));

            RenderTexture exposure = Resources.FindObjectsOfTypeAll<RenderTexture>().Single(t => t.width == 1 && t.height == 1);
            // The channels are expected to show as Lum from red, Thresh from green and the Lit
            // percentage from blue, so 0.4 shows as 40%.
            exposure.SetTexel(0, 0, new Color(0.123f, 2.5f, 0.4f, 1f));
            // Several frames are run because the stub answers a readback only when pending
            // requests are completed on a later frame.
            Play.Frames(3, 0.2f);

            Assert.True(Play.Shows("[Flt] Lum:0.123 | Thresh:2.50 | Lit:40% | HDR:OK"));
        }

        [Fact]
        public void MapViewHooksThePlanetariumCameraElseTheScaledCamera()
        {
            Camera planetarium = null;
            // setUp gives the scene an HDR planetarium camera before the session starts; HDR is
            // what the hook needs, as the test above shows.
            var s = Play.Start(setUp: g =>
            {
                planetarium = new GameObject("PlanetariumCamera").AddComponent<Camera>();
                planetarium.allowHDR = true;
                PlanetariumCamera.Camera = planetarium;
            });
            Assert.NotNull(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));

            MapView.MapIsEnabled = true;
            // Two frames are run before the buffer is expected to have moved to the map camera.
            Play.Frames(2);

            Assert.Equal("ProceduralLensFlares_Map", FlareBuffer(planetarium, CameraEvent.BeforeImageEffects).name);
            Assert.Null(FlareBuffer(s.FlightCamera, CameraEvent.AfterHaloAndLensFlares));

            Camera scaled = null;
            Play.Start(GameScenes.TRACKSTATION, setUp: g =>
            {
                ScaledCamera.Instance = new GameObject("ScaledCamera").AddComponent<ScaledCamera>();
                scaled = ScaledCamera.Instance.gameObject.AddComponent<Camera>();
                scaled.allowHDR = true;
                ScaledCamera.Instance.cam = scaled;
            });
            // No frames are run here: the tracking station is expected to hook the scaled camera
            // as soon as Start returns.
            Assert.Equal("ProceduralLensFlares_Map", FlareBuffer(scaled, CameraEvent.BeforeImageEffects).name);
        }
    }
}
