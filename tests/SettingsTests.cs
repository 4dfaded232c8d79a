/*
 * Works the settings file and the tuning controls through the window: Play drives sliders and
 * buttons by their labels, values are read from Play.Controller, and the file at Play.SettingsPath
 * is read or written directly to check the saved text and what Reload makes of it. xUnit builds a
 * new instance for each test, so the constructor and Dispose clear the file around every test.
 * Play.Shows checks the window's text, and the second argument of Play.Frames is the time step
 * that lets the status line expire.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Jobs 3 and 4: Save .cfg, Reload and Reset Defaults, and the tuning controls, worked through
    /// the window. No Settings.cfg is left behind.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// File.Delete returns quietly when the file is absent, so a test that never saved is fine
        /// here.
        /// </summary>
        public SettingsTests()
        {
            File.Delete(Play.SettingsPath);
        }

        public void Dispose()
        {
            File.Delete(Play.SettingsPath);
        }

        [Fact]
        public void SavedValueComesBackAfterResetAndReloadWithAStatusLineFor3Seconds()
        {
            Play.Start();
            var c = Play.Controller;
            Play.AltF8();

            Play.Slide("Base HDR Threshold", 5f);
            Assert.Equal(5f, c.Threshold);

            Play.Click("Save .cfg");
            Assert.True(Play.Shows("Saved Settings.cfg"));
            string saved = File.ReadAllText(Play.SettingsPath);
            // The check includes the header block and its newline characters, so writing a
            // different line ending fails here.
            Assert.StartsWith("PROCEDURAL_LENS_FLARES\n{\n", saved);
            Assert.Contains("EffectEnabled = True", saved);
            Assert.Contains("Threshold = 5", saved);

            Play.Click("Reset Defaults");
            // Reset puts the default, 3, back on the controller at once but leaves the file alone,
            // as the reload to 5 below shows.
            Assert.Equal(3f, c.Threshold);
            Assert.True(Play.Shows("Reset to defaults (click Save .cfg to keep)."));

            Play.Click("Reload");
            Assert.Equal(5f, c.Threshold);
            Assert.True(Play.Shows("Reloaded Settings.cfg"));

            // The status line lasts three seconds: it is still shown 2.9 s in and gone by 3.1 s.
            Play.Frames(1, 2.9f);
            Assert.True(Play.Shows("Reloaded Settings.cfg"));
            Play.Frames(1, 0.2f);
            Assert.False(Play.Shows("Reloaded Settings.cfg"));
        }

        [Fact]
        public void ReloadClampsOutOfRangeValuesAndKeepsMissingOrUnparsableKeys()
        {
            Play.Start();
            var c = Play.Controller;
            Play.AltF8();
            Play.Slide("Base HDR Threshold", 5f);
            Play.Slide("Soft Knee", 0.7f);
            // Out-of-range numbers are expected back clamped (InjectionStage 7 to 2, StreakAngle
            // 120 to 90, tint 1.5 to 1, SunSpikeCount 3 up to 6, SunDiscSize 0.01 up to 0.05),
            // while SoftKnee = abc does not parse and Threshold is absent, so the slider values
            // 0.7 and 5 stay.
            File.WriteAllText(Play.SettingsPath,
                "PROCEDURAL_LENS_FLARES\n{\n" +
                "\tInjectionStage = 7\n\tStreakAngle = 120\n\tStreakTintR = 1.5\n\tSunSpikeCount = 3\n" +
                "\tSoftKnee = abc\n\tGhostBlades = 2.0\n\tEffectEnabled = yes\n\tSunDiscSize = 0.01\n}\n");

            Play.Click("Reload");

            Assert.Equal(2, c.InjectionStage);
            Assert.Equal(90f, c.StreakAngle);
            Assert.Equal(1f, c.StreakTint.r);
            Assert.Equal(6, c.SunSpikeCount);
            Assert.Equal(0.05f, c.SunDiscSize);
            Assert.Equal(5f, c.Threshold);
            Assert.Equal(0.7f, c.SoftKnee);
            Assert.Equal(8, c.GhostBlades);
            Assert.True(c.EffectEnabled);
        }

        [Fact]
        public void ReloadPutsAWindowOffTheScreenAtTheClampedPosition()
        {
            Play.Start();
            Play.AltF8();
            File.WriteAllText(Play.SettingsPath, "PROCEDURAL_LENS_FLARES\n{\n\tWindowX = 2500\n\tWindowY = -40\n}\n");

            // Reload clamps the window's position and Save writes it out, so the saved file is
            // where the clamp shows: 2500 becomes 1800 and -40 becomes 0.
            Play.Click("Reload");
            Play.Click("Save .cfg");

            string saved = File.ReadAllText(Play.SettingsPath);
            Assert.Contains("WindowX = 1800", saved);
            Assert.Contains("WindowY = 0", saved);
        }

        [Fact]
        public void ReloadWithoutAFileSaysNoneExistsYet()
        {
            Play.Start();
            Play.AltF8();

            Play.Click("Reload");

            Assert.True(Play.Shows("No Settings.cfg found yet."));
        }

        [Fact]
        public void TuningControlsSetTheControllersValues()
        {
            Play.Start();
            var c = Play.Controller;
            Play.AltF8();

            Play.Slide("Master Flare Gain", 2.5f);
            Play.Slide("HDR Peak Clamp", 80f);
            Play.Click("Streaks");
            Play.Click("Amber");
            // Amber sets the whole tint at once, and the Tint Green slider after it changes only
            // the green channel.
            Assert.Equal(new Color(1.0f, 0.68f, 0.38f, 1f), c.StreakTint);
            Play.Slide("Tint Green", 0.2f);
            Play.Slide("Streak Angle", 45f);
            Play.Click("Ghosts");
            Play.Click("5-Pen");

            Assert.Equal(2.5f, c.MasterIntensity);
            Assert.Equal(80f, c.MaxLuminance);
            Assert.Equal(0.2f, c.StreakTint.g);
            Assert.Equal(45f, c.StreakAngle);
            Assert.Equal(5, c.GhostBlades);
        }

        [Fact]
        public void GhostPresetSetsItsValuesAndOffKeepsTheShape()
        {
            Play.Start();
            var c = Play.Controller;
            Play.AltF8();
            Play.Click("Ghosts");

            // A preset writes several values at once, the halo intensity among them, not just the
            // blade count.
            Play.Click("6-Hex Iris");
            Assert.Equal(GhostPreset.HexagonalIris, c.ActiveGhostPreset);
            Assert.Equal(6, c.GhostBlades);
            Assert.Equal(0.45f, c.GhostRing);
            Assert.Equal(0.42f, c.HaloIntensity);

            Play.Click("Off");
            Assert.Equal(GhostPreset.Off, c.ActiveGhostPreset);
            Assert.Equal(0f, c.GhostIntensity);
            Assert.Equal(0f, c.HaloIntensity);
            Assert.Equal(6, c.GhostBlades);
            Assert.Equal(0.45f, c.GhostRing);
        }

        [Fact]
        public void BladeCountThatTheShapeGridLacksShowsAsCircle()
        {
            Play.Start();
            var c = Play.Controller;
            // The file is written before the window opens; 4 comes through Reload unchanged, so
            // the range allows it even though the shape grid has no 4-blade button.
            File.WriteAllText(Play.SettingsPath, "PROCEDURAL_LENS_FLARES\n{\n\tGhostBlades = 4\n}\n");
            Play.AltF8();
            Play.Click("Reload");
            Assert.Equal(4, c.GhostBlades);

            // Opening the Ghosts tab with that count marks Circle and sets GhostBlades to 0.
            Play.Click("Ghosts");

            Assert.True(Play.Shows("(Circle) | 5-Pen | 6-Hex | 7-Hep | 8-Oct"));
            Assert.Equal(0, c.GhostBlades);
        }
    }
}
