// Stand-in for the sky mod's sun flare component, which the plug-in finds by a type name
// containing SunFlare and reads by reflection: only the members that it reads.
using System.Collections.Generic;
using UnityEngine;

public class SunFlare : MonoBehaviour
{
    public class FlareElement
    {
        public string texture;
    }

    public class SettingsV1
    {
        public string assetPath;
        public Color flareColor;
    }

    public class SettingsV2
    {
        public Vector4 flareColor;
        public List<FlareElement> flares = new List<FlareElement>();
        public List<FlareElement> ghosts = new List<FlareElement>();
    }

    public bool flareRendering = true;
    public Mesh screenMesh;
    public GameObject sunflareGameObject;
    public Material sunflareMaterial;
    public Dictionary<string, Texture2D> texturesDictionary = new Dictionary<string, Texture2D>();
    public int syntaxVersion;
    public SettingsV1 settingsV1;
    public SettingsV2 settingsV2;
}
