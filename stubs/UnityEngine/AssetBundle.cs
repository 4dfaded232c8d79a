// Stand-in for the engine's asset bundles. It reads the stand-in bundle's plain text format:
// lines of "shader <asset path> <shader name>"; blank lines and lines starting with # are skipped.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _shaders = new Dictionary<string, string>();

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3);
                if (parts.Length == 3 && parts[0] == "shader") bundle._shaders[parts[1]] = parts[2].Trim();
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string shaderName;
            if (typeof(T) != typeof(Shader) || !_shaders.TryGetValue(name, out shaderName)) return null;
            return (T)(Object)(Shader.Find(shaderName) ?? new Shader(shaderName));
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return _shaders.Keys.Select(LoadAsset<T>).Where(a => a != null).ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            Destroy(this);
        }
    }
}
