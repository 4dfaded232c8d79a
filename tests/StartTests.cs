/*
 * Tests for how the controller starts in each game scene and how its window behaves. Flight gets a
 * camera hook, a command buffer, both polishers and a toolbar button. The tracking station gets
 * only the world polisher. Other scenes get no controller at all. A missing asset bundle leaves a
 * disabled controller. The window tests cover how the window opens and closes through the left
 * Alt+F8 shortcut, the toolbar button and the X button, how tabs switch between controls, and
 * which notice appears without TUFX or HDR.
 */
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using ProceduralLensFlares.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Jobs 1 and 2: the start in each scene, and the window.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void FlightHooksTheCameraAndCreatesBothPolishers()
        {
            var s = Play.Start();
            var controller = Play.Controller;

            // The default start provides TUFX with HDR, so the controller is fully active.
            Assert.True(controller.HasTUFX);
            Assert.NotNull(controller.GetComponent<WorldLightingPolisher>());
            Assert.NotNull(controller.GetComponent<VesselLightingPolisher>());
            Assert.NotNull(s.FlightCamera.GetComponent<LensFlareCommandHook>());
            // Single requires exactly one command buffer at this camera event, so a second hook
            // would fail here.
            Assert.Equal("ProceduralLensFlares_Flight", s.FlightCamera.GetCommandBuffers(CameraEvent.AfterHaloAndLensFlares).Single().name);
            // Exactly one toolbar button is registered.
            Assert.Single(ApplicationLauncher.Instance.Buttons);
        }

        [Fact]
        public void TrackingStationCreatesOnlyTheWorldPolisher()
        {
            Play.Start(GameScenes.TRACKSTATION);
            var controller = Play.Controller;

            Assert.NotNull(controller.GetComponent<WorldLightingPolisher>());
            Assert.Null(controller.GetComponent<VesselLightingPolisher>());
        }

        [Fact]
        public void AnotherSceneRemovesTheController()
        {
            var s = Play.Start(GameScenes.SPACECENTER);

            // In this scene no controller exists, and nothing is left on the camera or the
            // toolbar.
            Assert.Null(Play.Controller);
            Assert.Null(s.FlightCamera.GetComponent<LensFlareCommandHook>());
            Assert.Empty(ApplicationLauncher.Instance.Buttons);
        }

        [Fact]
        public void MissingBundleIsLoggedAndLeavesTheControllerDisabledWithoutCameraHook()
        {
            // The bundle sits next to the settings file and is moved aside for this test only.
            string bundle = Path.Combine(Path.GetDirectoryName(Play.SettingsPath), "procedurallensflares.bundle");
            File.Move(bundle, bundle + ".away");
            try
            {
                GameScene s = null;
                // s is assigned inside the lambda so that Play.Log captures everything the start
                // writes.
                string log = Play.Log(() => s = Play.Start());

                Assert.Contains("[ProceduralLensFlares] Bundle not found", log);
                // The controller still exists but is disabled, and no camera hook or command
                // buffer is added.
                Assert.False(Play.Controller.enabled);
                Assert.Null(s.FlightCamera.GetComponent<LensFlareCommandHook>());
                Assert.Empty(s.FlightCamera.GetCommandBuffers(CameraEvent.AfterHaloAndLensFlares));
            }
            finally
            {
                // The move back runs in finally, so later tests find the bundle even if an assert
                // fails; File.Move throws if the target already exists.
                File.Move(bundle + ".away", bundle);
            }
        }

        [Fact]
        public void LeftAltF8AndTheToolbarButtonOpenAndCloseTheWindow()
        {
            Play.Start();
            // An empty GUI.Lines means the window drew nothing.
            Assert.Empty(GUI.Lines);

            Play.AltF8();
            Assert.True(Play.Shows("Procedural Lens Flares v"));
            Play.AltF8();
            Assert.Empty(GUI.Lines);

            // F8 alone, or with right Alt, leaves the window shut.
            Input.Press(KeyCode.F8);
            Play.Frames(1);
            // Only the left Alt key counts; holding right Alt with F8 must not open the window.
            Input.Hold(KeyCode.RightAlt);
            Input.Press(KeyCode.F8);
            Play.Frames(1);
            Assert.Empty(GUI.Lines);

            ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.Single();
            // Pressing the toolbar button takes a frame before the window draws.
            button.SetTrue();
            Play.Frames(1);
            Assert.True(Play.Shows("Procedural Lens Flares v"));
            button.SetFalse();
            Play.Frames(1);
            Assert.Empty(GUI.Lines);
        }

        [Fact]
        public void XClosesTheWindowAndUnpressesTheButton()
        {
            Play.Start();
            Play.AltF8();
            ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.Single();
            // Opening with the shortcut also marks the toolbar button as pressed, which the X must
            // then undo.
            Assert.True(button.IsPressed);

            Play.Click("X");
            Play.Frames(1);

            Assert.Empty(GUI.Lines);
            Assert.False(button.IsPressed);
        }

        [Fact]
        public void TabsSwitchTheWindowsControls()
        {
            Play.Start();
            Play.AltF8();
            Assert.True(Play.Shows("Base HDR Threshold"));

            // Tabs and their expected headings pair by index, and the tab name is passed as the
            // assert message to show which tab failed.
            string[] tabs = { "Streaks", "Ghosts", "World", "Vessel", "Debug" };
            string[] shown = { "Streak Intensity", "Ghost Intensity", "-- HDR Scatterer Sunflare --", "-- EVA Kerbal Helmet Lights --", "-- Pipeline Injection & Visualization --" };
            for (int i = 0; i < tabs.Length; i++)
            {
                Play.Click(tabs[i]);
                Assert.True(Play.Shows(shown[i]), tabs[i]);
                // Base HDR Threshold belongs to the first tab only, so it must vanish on every
                // other tab.
                Assert.False(Play.Shows("Base HDR Threshold"));
            }
        }

        [Fact]
        public void WindowNoticesMissingTufxAndCameraWithoutHdr()
        {
            Play.Start(tufx: false);
            Play.AltF8();
            Assert.True(Play.Shows("Inactive: Requires TUFX with HDR enabled."));

            // With TUFX present but HDR off, the other notice appears and the TUFX notice does
            // not.
            Play.Start(hdr: false);
            Play.AltF8();
            Assert.True(Play.Shows("Inactive: Enable HDR in your TUFX profile."));
            Assert.False(Play.Shows("Requires TUFX"));
        }
    }
}
