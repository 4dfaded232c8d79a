using System;
using System.IO;
using System.Linq;
using ProceduralLensFlares.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProceduralLensFlares.Tests
{
    /// <summary>
    /// Acts as the game and the user: builds the example's scene, starts the plug-in as the game
    /// does, runs frames and works the window. Each test starts from the stand-in's reset.
    /// </summary>
    public static class Play
    {
        public static GameScene Start(GameScenes scene = GameScenes.FLIGHT, bool tufx = true, bool hdr = true, bool night = true, Action<GameScene> setUp = null)
        {
            GameScene s = GameScene.Build(scene, tufx, hdr, night);
            if (setUp != null) setUp(s);
            GameScene.StartAddons();
            Frames(2);
            return s;
        }

        public static ProceduralLensFlareController Controller
        {
            get { return UnityEngine.Object.FindObjectsOfType<ProceduralLensFlareController>().FirstOrDefault(); }
        }

        public static void Frames(int count, float step = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(step);
        }

        public static void AltF8()
        {
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.F8);
            Engine.RunFrame();
            Input.Release(KeyCode.LeftAlt);
        }

        /// <summary>
        /// Clicks a button, toggle or grid cell by its text and runs the frame that takes it.
        /// </summary>
        public static void Click(string text)
        {
            GUI.Click(text);
            Engine.RunFrame();
        }

        public static void Slide(string label, float value)
        {
            GUI.SetSlider(label, value);
            Engine.RunFrame();
        }

        public static bool Shows(string text)
        {
            return GUI.Lines.Any(l => l.Contains(text));
        }

        /// <summary>
        /// Runs the action and gives back what it wrote to the log.
        /// </summary>
        public static string Log(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return log.ToString();
        }

        public static string SettingsPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(ProceduralLensFlareController).Assembly.Location), "Settings.cfg"); }
        }
    }
}
