// Stand-in for the game's scenes, events, settings files, cameras and loaded assemblies: the
// members that src/ calls, with the state kept in memory for the game's part to set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly = -2,
        EveryScene = -1,
        MainMenu = 2,
        SpaceCentre = 5,
        TrackingStation = 8,
        Flight = 7
    }

    /// <summary>
    /// startup and once are only stored and nothing here acts on them, whereas in the game they
    /// choose the scene in which the class is created and whether it is created only once.
    /// </summary>
    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }

    public Startup startup;
    public bool once;
}

public enum GameScenes
{
    LOADING = 0,
    MAINMENU = 2,
    SPACECENTER = 5,
    EDITOR = 6,
    FLIGHT = 7,
    TRACKSTATION = 8
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

public class EventVoid
{
    private readonly List<Action> _handlers = new List<Action>();

    public void Add(Action handler) { _handlers.Add(handler); }
    public void Remove(Action handler) { _handlers.Remove(handler); }

    public void Fire()
    {
        foreach (Action h in _handlers.ToList()) h();
    }
}

public class EventData<T>
{
    private readonly List<Action<T>> _handlers = new List<Action<T>>();

    public void Add(Action<T> handler) { _handlers.Add(handler); }
    public void Remove(Action<T> handler) { _handlers.Remove(handler); }

    public void Fire(T data)
    {
        foreach (Action<T> h in _handlers.ToList()) h(data);
    }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventVoid onFlightReady = new EventVoid();
    public static readonly EventData<Vessel> onVesselCreate = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselLoaded = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<Part> onPartDie = new EventData<Part>();
}

/// <summary>
/// A node of the game's settings text format: values as "name = value" lines and child nodes as
/// a name line followed by a braced block.
/// </summary>
public class ConfigNode
{
    private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> _nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public string name { get; set; }

    public ConfigNode AddNode(string nodeName)
    {
        ConfigNode node = new ConfigNode(nodeName);
        _nodes.Add(node);
        return node;
    }

    public void AddValue(string valueName, object value)
    {
        _values.Add(new KeyValuePair<string, string>(valueName, value != null ? value.ToString() : ""));
    }

    public ConfigNode GetNode(string nodeName)
    {
        return _nodes.FirstOrDefault(n => n.name == nodeName);
    }

    public string GetValue(string valueName)
    {
        foreach (var kv in _values)
        {
            if (kv.Key == valueName) return kv.Value;
        }
        return null;
    }

    public bool Save(string path)
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, 0);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    private void Write(StringBuilder sb, int depth)
    {
        string indent = new string('\t', depth);
        foreach (var kv in _values) sb.Append(indent).Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
        foreach (ConfigNode n in _nodes)
        {
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(sb, depth + 1);
            sb.Append(indent).Append("}\n");
        }
    }

    /// <summary>
    /// Gives a root node holding the file's nodes and values, or null for a file it cannot parse.
    /// </summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string pendingName = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
            if (line.Length == 0) continue;
            if (line == "{")
            {
                if (pendingName == null) return null;
                open.Push(open.Peek().AddNode(pendingName));
                pendingName = null;
            }
            else if (line == "}")
            {
                if (pendingName != null || open.Count < 2) return null;
                open.Pop();
            }
            else if (line.Contains("="))
            {
                if (pendingName != null) return null;
                int eq = line.IndexOf('=');
                open.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            else
            {
                if (pendingName != null) return null;
                pendingName = line;
            }
        }
        return open.Count == 1 && pendingName == null ? open.Peek() : null;
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public LoadedAssembly(string name)
        {
            this.name = name;
        }

        public string name;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public static class PlanetariumCamera
{
    public static Camera Camera { get; set; }
}

public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;
    public Camera cam;
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Action OnTrue;
        internal Action OnFalse;

        /// <summary>
        /// Stand-in only: whether the button shows pressed.
        /// </summary>
        public bool IsPressed { get; private set; }

        public void SetTrue(bool makeCall = true)
        {
            IsPressed = true;
            if (makeCall && OnTrue != null) OnTrue();
        }

        public void SetFalse(bool makeCall = true)
        {
            IsPressed = false;
            if (makeCall && OnFalse != null) OnFalse();
        }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            NEVER = 0,
            SPACECENTER = 1,
            FLIGHT = 2,
            MAPVIEW = 4,
            VAB = 8,
            SPH = 16,
            TRACKSTATION = 32
        }

        public static bool Ready { get; set; }
        public static ApplicationLauncher Instance { get; set; }

        /// <summary>
        /// Stand-in only: the buttons on the toolbar.
        /// </summary>
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Only onTrue and onFalse are kept. The hover, enable and disable callbacks, the scenes
        /// and the texture are ignored, whereas the game's toolbar calls those callbacks, shows the
        /// button only in the given scenes and draws the texture as its icon.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover, Action onHoverOut, Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton { OnTrue = onTrue, OnFalse = onFalse };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }
    }
}
