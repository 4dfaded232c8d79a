using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ProceduralLensFlares.Example
{
    /// <summary>
    /// Starts the plug-in in a flight scene, opens its window with Alt+F8, shows the Debug tab,
    /// and prints the window's lines and the command buffers that the flight camera holds.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            GameScene scene = GameScene.Build();
            GameScene.StartAddons();
            for (int i = 0; i < 3; i++) Engine.RunFrame();

            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.F8);
            Engine.RunFrame();
            Input.Release(KeyCode.LeftAlt);
            GUI.Click("Debug");
            Engine.RunFrame();
            Engine.RunFrame();

            Console.WriteLine();
            Console.WriteLine("---- Window ----");
            foreach (string line in GUI.Lines) Console.WriteLine(line);

            Console.WriteLine();
            Console.WriteLine("---- Command buffers on the flight camera ----");
            foreach (CameraEvent evt in Enum.GetValues(typeof(CameraEvent)))
            {
                foreach (CommandBuffer buffer in scene.FlightCamera.GetCommandBuffers(evt))
                {
                    Console.WriteLine(evt + ": " + buffer.name + " (" + buffer.Entries.Count + " commands)");
                    foreach (string entry in buffer.Entries) Console.WriteLine("    " + entry);
                }
            }
        }
    }
}
