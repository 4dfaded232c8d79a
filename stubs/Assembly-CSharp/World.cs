// Stand-in for the game's vessels, parts, part modules, bodies and launch sites: the members that
// src/ calls, kept in memory for the game's part to set.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x; this.y = y; this.z = z;
    }

    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
}

public class CelestialBody : MonoBehaviour
{
    public Vector3d position;
    public GameObject scaledBody;
    public bool isHomeWorld;
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;
    public CelestialBody cb;
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();

    public static CelestialBody GetHomeBody()
    {
        return Bodies.FirstOrDefault(b => b != null && b.isHomeWorld);
    }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public double altitude;
}

public class AvailablePart
{
    public Part partPrefab;
}

public class Part : MonoBehaviour
{
    public int CrewCapacity;
    public AvailablePart partInfo;

    /// <summary>
    /// Looks through the PartModule components on the part's GameObject. The game searches the
    /// part's Modules list instead, so here a module counts as soon as it is added as a component.
    /// </summary>
    public T FindModuleImplementing<T>() where T : class
    {
        return gameObject.GetComponents<PartModule>().OfType<T>().FirstOrDefault();
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        return gameObject.GetComponents<PartModule>().OfType<T>().ToList();
    }
}

public class PartModule : MonoBehaviour
{
}

/// <summary>
/// castLight, isBlinking, blinkState and lightMeshRenderer are read by reflection.
/// </summary>
public class ModuleLight : PartModule
{
    public bool isOn;
    public float lightR = 1f;
    public float lightG = 1f;
    public float lightB = 1f;
    public string lightMeshRendererName;
    public bool castLight = true;
    public bool isBlinking;
    public bool blinkState = true;
    public MeshRenderer lightMeshRenderer;
}

public class ModuleColorChanger : PartModule
{
    public List<Renderer> renderers = new List<Renderer>();
}

public class ModuleEngines : PartModule
{
}

public class ModuleEnginesFX : ModuleEngines
{
}

public class ModuleCommand : PartModule
{
}

public class KerbalEVA : PartModule
{
}

public class PQSCity : MonoBehaviour
{
}

public class PQSCity2 : MonoBehaviour
{
}

public class DestructibleBuilding : MonoBehaviour
{
}
