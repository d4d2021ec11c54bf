// Substituto do motor (UnityEngine): malhas, materiais com a lista de propriedades do shader,
// texturas com pixels e renderizadores que guardam seus valores. Nada e desenhado.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[] _i = new int[0];
        public IndexFormat indexFormat;
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public int[] triangles
        {
            get => (int[])_i.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && _v.Length > 65535) throw new ArgumentException("Mesh: mais de 65535 vertices com indices de 16 bits.");
                if (value.Any(i => i < 0 || i >= _v.Length)) throw new ArgumentException("Mesh: indice fora dos vertices.");
                _i = (int[])value.Clone();
            }
        }
        public int vertexCount => _v.Length;

        public void Clear() { _v = new Vector3[0]; _n = new Vector3[0]; _uv = new Vector2[0]; _i = new int[0]; bounds = default; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        /// <summary>Nada e desenhado aqui: as tangentes nao tem uso.</summary>
        public void RecalculateTangents() { }
        protected internal override Object Clonar()
        {
            var m = (Mesh)base.Clonar();
            m._v = (Vector3[])_v.Clone(); m._n = (Vector3[])_n.Clone(); m._uv = (Vector2[])_uv.Clone();
            m._i = (int[])_i.Clone();
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        /// <summary>
        /// Reading material returns the shared material itself. Unity instead gives the renderer
        /// its own copy on first access, so changes here reach every renderer that shares it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    /// <summary>Guarda os valores; o motor de verdade desenharia a fita enquanto emitting.</summary>
    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f, widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve();
        public Gradient colorGradient = new Gradient();
        public bool emitting = true;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] cores, GradientAlphaKey[] alfas) { colorKeys = cores; alphaKeys = alfas; }
    }

    public sealed class Shader : Object
    {
        readonly (string nome, ShaderPropertyType tipo, float padrao)[] _props;
        Shader(string nome, params (string, ShaderPropertyType, float)[] props) { name = nome; _props = props; }

        static readonly Dictionary<string, Shader> _lista = new[]
        {
            new Shader("Standard", ("_Color", ShaderPropertyType.Color, 1f), ("_MainTex", ShaderPropertyType.Texture, 0f),
                ("_Cutoff", ShaderPropertyType.Range, 0.5f), ("_Glossiness", ShaderPropertyType.Range, 0.5f),
                ("_GlossMapScale", ShaderPropertyType.Range, 1f), ("_Metallic", ShaderPropertyType.Range, 0f),
                ("_MetallicGlossMap", ShaderPropertyType.Texture, 0f), ("_BumpScale", ShaderPropertyType.Float, 1f),
                ("_BumpMap", ShaderPropertyType.Texture, 0f), ("_EmissionColor", ShaderPropertyType.Color, 0f),
                ("_EmissionMap", ShaderPropertyType.Texture, 0f), ("_GlossyReflections", ShaderPropertyType.Float, 1f)),
            new Shader("Sprites/Default", ("_MainTex", ShaderPropertyType.Texture, 0f), ("_Color", ShaderPropertyType.Color, 1f)),
        }.ToDictionary(s => s.name);

        /// <summary>
        /// Only "Standard" and "Sprites/Default" are known, and any other name gives null. Unity
        /// instead finds any shader included in the build.
        /// </summary>
        public static Shader Find(string nome) => _lista.TryGetValue(nome, out var s) ? s : null;
        public int GetPropertyCount() => _props.Length;
        public string GetPropertyName(int i) => _props[i].nome;
        public ShaderPropertyType GetPropertyType(int i) => _props[i].tipo;
        internal int Indice(string nome) => Array.FindIndex(_props, p => p.nome == nome);
        internal float Padrao(string nome) { int i = Indice(nome); return i >= 0 ? _props[i].padrao : 0f; }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, float> _f = new Dictionary<string, float>();
        readonly Dictionary<string, Color> _c = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _t = new Dictionary<string, Texture>();
        readonly List<string> _kw = new List<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material m)
        {
            shader = m.shader; name = m.name;
            _f = new Dictionary<string, float>(m._f); _c = new Dictionary<string, Color>(m._c);
            _t = new Dictionary<string, Texture>(m._t); _kw = new List<string>(m._kw);
        }

        public bool HasProperty(string nome) => shader != null && shader.Indice(nome) >= 0;
        public void SetFloat(string nome, float v) { if (HasProperty(nome)) _f[nome] = v; }
        public float GetFloat(string nome) => _f.TryGetValue(nome, out var v) ? v : shader?.Padrao(nome) ?? 0f;
        public void SetColor(string nome, Color c) { if (HasProperty(nome)) _c[nome] = c; }
        public Color GetColor(string nome)
        {
            if (_c.TryGetValue(nome, out var c)) return c;
            float p = shader?.Padrao(nome) ?? 0f;
            return new Color(p, p, p, 1f);
        }
        public void SetTexture(string nome, Texture t) { if (HasProperty(nome)) _t[nome] = t; }
        public Texture GetTexture(string nome) => _t.TryGetValue(nome, out var t) ? t : null;
        public void EnableKeyword(string k) { if (!_kw.Contains(k)) _kw.Add(k); }
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
        public string[] shaderKeywords => _kw.ToArray();
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _px;
        /// <summary>
        /// Format, mipmaps and linear are ignored, and only width times height pixels are kept.
        /// </summary>
        public Texture2D(int largura, int altura, TextureFormat formato, bool mipmaps, bool linear = false) => Reinitialize(largura, altura);
        public bool Reinitialize(int largura, int altura)
        {
            _px = new Color32[largura * altura];
            return true;
        }
        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void SetPixels32(Color32[] px)
        {
            if (px.Length != _px.Length) throw new ArgumentException("Texture2D: numero de pixels errado.");
            _px = (Color32[])px.Clone();
        }
        /// <summary>
        /// Does nothing here, while Unity's Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool atualizarMipmaps = true) { }
    }
}
