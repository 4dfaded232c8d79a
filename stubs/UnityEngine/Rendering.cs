// Stand-in for the engine's command buffers and GPU readback. A command buffer records each
// call as one readable line, naming render targets by their Shader.PropertyToID names; nothing
// executes it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterForwardAlpha = 6,
        BeforeImageEffects = 12,
        AfterImageEffects = 13,
        AfterHaloAndLensFlares = 17
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget = 2
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public struct RenderTargetIdentifier
    {
        private readonly string _name;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { _name = type.ToString(); }
        public RenderTargetIdentifier(int nameID) { _name = Shader.NameOf(nameID); }
        public RenderTargetIdentifier(Texture tex) { _name = tex == null ? "null" : string.IsNullOrEmpty(tex.name) ? tex.GetType().Name + "(" + tex.width + "x" + tex.height + ")" : tex.name; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }

        public override string ToString()
        {
            return _name;
        }
    }

    public class CommandBuffer
    {
        private readonly List<string> _entries = new List<string>();

        public string name { get; set; }

        /// <summary>
        /// Stand-in only: the recorded calls, in order.
        /// </summary>
        public IList<string> Entries { get { return _entries.AsReadOnly(); } }

        public void Clear() { _entries.Clear(); }
        public void Release() { _entries.Clear(); }

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
        {
            Add("GetTemporaryRT {0} {1}x{2} {3} {4}", Shader.NameOf(nameID), width, height, filter, format);
        }

        public void ReleaseTemporaryRT(int nameID) { Add("ReleaseTemporaryRT {0}", Shader.NameOf(nameID)); }
        public void SetRenderTarget(RenderTargetIdentifier rt) { Add("SetRenderTarget {0}", rt); }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { Add("ClearRenderTarget depth {0} color {1} {2}", clearDepth, clearColor, backgroundColor); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Add("Blit {0} -> {1}", source, dest); }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            Add("Blit {0} -> {1} pass {2}", source, dest, pass);
        }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Add("SetGlobalTexture {0} = {1}", Shader.NameOf(nameID), value); }
        public void SetGlobalFloat(int nameID, float value) { Add("SetGlobalFloat {0} = {1}", Shader.NameOf(nameID), value); }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            Add("DrawMesh {0} with {1}", mesh.name, material.name);
        }

        private void Add(string format, params object[] args)
        {
            _entries.Add(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly Color[] _texels;

        internal AsyncGPUReadbackRequest(Color[] texels)
        {
            _texels = texels;
        }

        public bool hasError { get { return _texels == null; } }

        /// <summary>
        /// Returns a managed array, ignores layer and converts each texel only to Vector4 or Color,
        /// unlike Unity, whose GetData gives a NativeArray&lt;T&gt; of the raw data from the given
        /// layer.
        /// </summary>
        public T[] GetData<T>(int layer) where T : struct
        {
            T[] data = new T[_texels.Length];
            for (int i = 0; i < data.Length; i++)
            {
                Color c = _texels[i];
                data[i] = typeof(T) == typeof(Vector4) ? (T)(object)new Vector4(c.r, c.g, c.b, c.a) : (T)(object)c;
            }
            return data;
        }
    }

    /// <summary>
    /// Calls back on the next frame with the render texture's stored texels.
    /// </summary>
    public static class AsyncGPUReadback
    {
        private static readonly List<KeyValuePair<RenderTexture, Action<AsyncGPUReadbackRequest>>> _pending = new List<KeyValuePair<RenderTexture, Action<AsyncGPUReadbackRequest>>>();

        /// <summary>
        /// mipIndex is ignored, unlike Unity, which reads that mip level; the texels are copied
        /// only when CompletePending runs, so texels written after the request but before then are
        /// what the callback gets.
        /// </summary>
        public static void Request(RenderTexture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
        {
            _pending.Add(new KeyValuePair<RenderTexture, Action<AsyncGPUReadbackRequest>>(src, callback));
        }

        internal static void CompletePending()
        {
            var due = _pending.ToArray();
            _pending.Clear();
            foreach (var kv in due)
            {
                kv.Value(new AsyncGPUReadbackRequest(kv.Key != null ? (Color[])kv.Key.Pixels.Clone() : null));
            }
        }

        internal static void Clear()
        {
            _pending.Clear();
        }
    }
}
