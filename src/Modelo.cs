/*
 * Builds a replacement scythe visual from files in a folder. Malha reads a binary ".malha" mesh
 * and makes it double-sided, and Carregar combines it with textures and config values into a
 * cached Visual. Trocar hides the prefab's own renderers, mounts the new model under "attach" and
 * adds trails, feathers and the style component. CriarCostas reuses the mesh, material and feather
 * data that Trocar stored in static fields, so it does nothing until a Trocar call has loaded a
 * model. PenasMoles bends each feather mesh every frame with a damped spring. ComprimentoOriginal
 * is shared, and every Malha call overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// Formato binario .malha:
    ///   "FOIC" (4 bytes) | int32 V | int32 I | float32 comprimento |
    ///   V * (pos.xyz float, normal.xyz float, uv.xy float) | I * int32 indices
    /// </summary>
    internal static class ModeloFoice
    {
        /// <summary>
        /// Everything loaded from one folder: the blade mesh, an optional feather mesh, the
        /// material, the length from the file header, and the two extreme vertices used to place
        /// the trails.
        /// </summary>
        public class Visual
        {
            public Mesh Malha;
            public Mesh Penas;
            public Material Mat;
            public float Comprimento = 1f;
            public Vector3 Topo;
            public Vector3 Ponta;
            /// <summary>
            /// Local y values handed to PenasMoles as Raiz and Ponta; penas.txt replaces them when
            /// it holds two values.
            /// </summary>
            public float PenasRaiz = 0.9f;
            public float PenasPonta = 0.65f;
        }

        /// <summary>
        /// Material of the first mesh or skinned renderer found on a prefab in Trocar, skipping
        /// particle shaders; Carregar clones it, and falls back to "Standard" while it is still
        /// null.
        /// </summary>
        static Material _matBase;

        // .png -> Texture2D via reflexao.
        static readonly System.Reflection.MethodInfo _loadImage =
            Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Loads a PNG without mipmaps, clamped and bilinear; returns null with no log when the
        /// file is missing, LoadImage cannot be found, or decoding fails.
        /// </summary>
        public static Texture2D Imagem(string arq)
        {
            if (!File.Exists(arq)) return null;
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!(_loadImage?.Invoke(null, new object[] { tex, File.ReadAllBytes(arq) }) is bool ok && ok)) return null;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Same loading as Imagem but with mipmaps, repeat wrap, trilinear filtering and 8x
        /// anisotropy; linear is true for the normal and metal maps, which hold data rather than
        /// colour, and a failed decode is logged.
        /// </summary>
        static Texture2D Textura(string arq, bool linear)
        {
            if (!File.Exists(arq)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!(_loadImage?.Invoke(null, new object[] { tex, File.ReadAllBytes(arq) }) is bool ok && ok))
            {
                Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Nao consegui ler a textura " + arq);
                return null;
            }
            tex.name = Path.GetFileNameWithoutExtension(arq);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 8;
            tex.filterMode = FilterMode.Trilinear;
            return tex;
        }

        /// <summary>
        /// Returns null only when the tag differs; a file shorter than its header promises makes
        /// BinaryReader throw.
        /// </summary>
        static Mesh Malha(string arq)
        {
            using var r = new BinaryReader(File.OpenRead(arq));
            if (new string(r.ReadChars(4)) != "FOIC") return null;
            int nv = r.ReadInt32(), ni = r.ReadInt32();
            // Every call, including the one for penas.malha, overwrites this shared field with its
            // own header length.
            ComprimentoOriginal = r.ReadSingle();

            var pos = new Vector3[nv];
            var nor = new Vector3[nv];
            var uv = new Vector2[nv];
            for (int i = 0; i < nv; i++)
            {
                pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                nor[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            var idx = new int[ni];
            for (int i = 0; i < ni; i++) idx[i] = (int)r.ReadUInt32();

            // Face dupla: cada triangulo e repetido com a ordem invertida e as normais opostas.
            var vertices = new Vector3[nv * 2];
            var normals = new Vector3[nv * 2];
            var uvs = new Vector2[nv * 2];
            for (int i = 0; i < nv; i++)
            {
                // A vertex and its copy share position and uv; only the normal differs.
                vertices[i] = vertices[i + nv] = pos[i];
                normals[i] = nor[i];
                normals[i + nv] = -nor[i];
                uvs[i] = uvs[i + nv] = uv[i];
            }
            var indices = new int[ni * 2];
            for (int i = 0; i < ni; i += 3)
            {
                indices[i] = idx[i]; indices[i + 1] = idx[i + 1]; indices[i + 2] = idx[i + 2];
                // With nv = 100, triangle (0, 1, 2) gains the back triangle (100, 102, 101).
                indices[ni + i] = idx[i] + nv; indices[ni + i + 1] = idx[i + 2] + nv; indices[ni + i + 2] = idx[i + 1] + nv;
            }

            // UInt32 indices let the doubled vertex count pass the 65535 limit of 16-bit indices.
            var mesh = new Mesh
            {
                name = "foice_ceifadora",
                indexFormat = IndexFormat.UInt32,
                vertices = vertices,
                normals = normals,
                uv = uvs,
                triangles = indices
            };
            mesh.RecalculateBounds();
            // Tangents come from the normals and uv, which lets the normal map set in Carregar
            // shade the surface.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Cache keyed by folder path; a failed folder is stored as null, so later calls return
        /// null without reading the disk again.
        /// </summary>
        static readonly Dictionary<string, Visual> _visuais = new Dictionary<string, Visual>();

        /// <summary>
        /// Config values for pixel textures, smoothness, relief and glow are read only on the first
        /// load of a folder, because later calls return the cached entry.
        /// </summary>
        public static Visual Carregar(string pasta)
        {
            if (string.IsNullOrEmpty(pasta)) return null;
            if (_visuais.TryGetValue(pasta, out var cached)) return cached;
            string arq = Path.Combine(pasta, "foice.malha");
            if (!File.Exists(arq)) { _visuais[pasta] = null; return null; }

            var mesh = Malha(arq);
            if (mesh == null) { _visuais[pasta] = null; return null; }

            var v = new Visual { Malha = mesh, Comprimento = ComprimentoOriginal };
            // Each folder gets its own material instance, so the settings below leave the prefab's
            // material unchanged.
            var mat = _matBase != null ? new Material(_matBase) : new Material(Shader.Find("Standard"));
            mat.name = "foice_ceifadora_" + Path.GetFileName(pasta);
            // The "_pixel" suffix is used only when the config asks for it and the pixel albedo
            // exists; the normal and metal maps then take the same suffix, and a missing one just
            // comes back null.
            bool pixel = CeifadoraPlugin.CfgTexturaPixel.Value && File.Exists(Path.Combine(pasta, "foice_albedo_pixel.png"));
            string suf = pixel ? "_pixel" : "";
            var albedo = Textura(Path.Combine(pasta, "foice_albedo" + suf + ".png"), false);
            var normal = Textura(Path.Combine(pasta, "foice_normal" + suf + ".png"), true);
            var metal = Textura(Path.Combine(pasta, "foice_metal" + suf + ".png"), true);
            // Point filtering without anisotropy keeps the pixel-art albedo texels sharp.
            if (pixel && albedo != null) { albedo.filterMode = FilterMode.Point; albedo.anisoLevel = 0; }

            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            // Cutoff 0 and no alpha-test keyword, so albedo alpha never cuts holes.
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);   // sem furos pela textura
            mat.DisableKeyword("_ALPHATEST_ON");
            // Back-face culling shows only the side facing the camera of each pair of triangles
            // built by Malha.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Back);
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", (float)CullMode.Back);
            if (albedo != null && mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo);
            if (normal != null && mat.HasProperty("_BumpMap")) { mat.SetTexture("_BumpMap", normal); mat.EnableKeyword("_NORMALMAP"); }
            if (metal != null && mat.HasProperty("_MetallicGlossMap")) { mat.SetTexture("_MetallicGlossMap", metal); mat.EnableKeyword("_METALLICGLOSSMAP"); }
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.6f);

            // Lisura (escala o alpha da MetallicGlossMap) e Relevo (escala das normais).
            float lisura = CeifadoraPlugin.CfgLisura.Value, relevo = CeifadoraPlugin.CfgRelevo.Value;
            if (metal != null && lisura < 0.999f)
            {
                var px = metal.GetPixels32();
                // With lisura 0.5, an alpha of 200 becomes 100; Apply(true) rebuilds the mipmaps
                // from the edited pixels. The step is skipped near 1, where it would change
                // nothing.
                for (int i = 0; i < px.Length; i++) px[i].a = (byte)(px[i].a * Mathf.Clamp01(lisura));
                metal.SetPixels32(px); metal.Apply(true);
            }
            // Brilho especular proporcional a Lisura.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.6f * lisura);
            // With lisura 0.5, Glossiness and Smoothness become 0.3 and the gloss map scale 0.5.
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", lisura);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.6f * lisura);
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", relevo);
            // Glossy reflections are switched off below half smoothness.
            if (mat.HasProperty("_GlossyReflections") && lisura < 0.5f) mat.SetFloat("_GlossyReflections", 0f);

            // Brilho (emissao a partir do proprio albedo), desligado no 0.
            float brilho = CeifadoraPlugin.CfgBrilho.Value;
            if (mat.HasProperty("_EmissionColor"))
            {
                // The albedo doubles as emission map, tinted white times brilho, so brilho 0.5
                // makes each texel glow at half its colour; otherwise emission is set to black.
                if (brilho > 0f && albedo != null && mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", albedo);
                    mat.SetColor("_EmissionColor", Color.white * brilho);
                    mat.EnableKeyword("_EMISSION");
                }
                else mat.SetColor("_EmissionColor", Color.black);
            }

            v.Mat = mat;

            // Penas: malha + metadado (raiz e ponta das penas).
            string arqPenas = Path.Combine(pasta, "penas.malha");
            if (File.Exists(arqPenas))
            {
                v.Penas = Malha(arqPenas);
                string txt = Path.Combine(pasta, "penas.txt");
                if (File.Exists(txt))
                {
                    // penas.txt holds two space-separated numbers, root then tip, parsed with the
                    // invariant culture; a value that fails to parse leaves 0, since TryParse
                    // zeroes its out argument.
                    var p = File.ReadAllText(txt).Trim().Split(' ');
                    var inv = CultureInfo.InvariantCulture;
                    if (p.Length >= 2)
                    {
                        float.TryParse(p[0], NumberStyles.Float, inv, out v.PenasRaiz);
                        float.TryParse(p[1], NumberStyles.Float, inv, out v.PenasPonta);
                    }
                }
            }

            // Malha on penas.malha overwrote the shared length, so it is set back to the blade's.
            ComprimentoOriginal = v.Comprimento;
            // Topo and Ponta start at the origin, so they take the vertex with the greatest y and
            // the one with the greatest z only where those values are above zero.
            foreach (var p in mesh.vertices)
            {
                if (p.z > v.Ponta.z) v.Ponta = p;
                if (p.y > v.Topo.y) v.Topo = p;
            }
            _visuais[pasta] = v;
            CeifadoraPlugin.Detalhe(string.Format("[CeifadoraObsidiana] Visual carregado de {0}: {1} vertices, {2:0.00} m{3}.",
                Path.GetFileName(pasta), mesh.vertexCount, v.Comprimento, v.Penas != null ? ", com penas" : ""));
            return v;
        }

        /// <summary>
        /// Length from the last header read; Trocar leaves it at the chosen visual's length.
        /// </summary>
        public static float ComprimentoOriginal = 1f;

        /// <summary>Estilos atuais (validos) da arma; o EstiloFoice de cada visual aponta aqui.</summary>
        public static string[] Estilos;

        /// <summary>
        /// Blade models made by Trocar and CriarCostas, under "attach" and "attach_back".
        /// </summary>
        public static Transform Modelo, ModeloCostas;
        /// <summary>
        /// Filled by Trocar so that CriarCostas and AdicionarPenas can build more copies sharing
        /// the same mesh and material.
        /// </summary>
        static Mesh _malha; static Mesh _penas; static Material _mat; static float _penasRaiz, _penasPonta;

        /// <summary>Troca o visual do jogo pelo modelo da pasta. Retorna o transform do modelo (null = mantem a original).</summary>
        public static Transform Trocar(GameObject prefab, string pasta, string[] estilos = null)
        {
            // Needs the prefab's "attach" child and a foice.malha in the folder; otherwise the
            // game's scythe stays untouched.
            var anchor = prefab.transform.Find("attach");
            if (anchor == null || !File.Exists(Path.Combine(pasta, "foice.malha")))
            {
                Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Modelo novo nao encontrado (" + pasta + "); usando a foice do jogo.");
                return null;
            }

            var escondidos = new List<Renderer>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // _matBase is taken here, before Carregar runs, so the new material copies the
                // game's shader; it is set only when no earlier call set it.
                if (_matBase == null && (r is MeshRenderer || r is SkinnedMeshRenderer) &&
                    r.sharedMaterial != null && !r.sharedMaterial.shader.name.Contains("Particle"))
                    _matBase = r.sharedMaterial;
                // The prefab's renderers are hidden before the new model is loaded; if it fails to
                // load, the ones that were showing are shown again.
                if (r.enabled) escondidos.Add(r);
                r.enabled = false;
            }

            var vis = Carregar(pasta);
            // On failure, only the renderers that were enabled before are turned back on.
            if (vis == null) { foreach (var r in escondidos) r.enabled = true; return null; }
            // With no style list the folder is the only style; every listed folder is loaded now
            // so that switching styles later hits the cache.
            Estilos = estilos ?? new[] { pasta };
            foreach (var p in Estilos) Carregar(p);   // pre-carrega os demais estilos (troca na hora)
            var mesh = vis.Malha;
            var mat = vis.Mat;
            // Guarda para criar as costas sob demanda.
            _malha = mesh; _mat = mat; _penas = vis.Penas; _penasRaiz = vis.PenasRaiz; _penasPonta = vis.PenasPonta;
            // Restores the shared length, which loading another style above may have overwritten.
            ComprimentoOriginal = vis.Comprimento;
            var topo = vis.Topo;
            var ponta = vis.Ponta;
            Modelo = CriarModelo(anchor, mesh, mat);
            AdicionarPenas(Modelo);

            // Reaproveita o material do trail original do prefab e desliga o trail velho.
            Material trilMat = null;
            foreach (var t in prefab.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                // Keeps the private _material of the first trail found while every trail is
                // disabled.
                trilMat = trilMat ?? Traverse.Create(t).Field("_material").GetValue<Material>();
                t.enabled = false;
            }

            // Rastro no fio: TrailRenderer preso a foice, emitido pelo RastroFio.
            var rastroFio = new GameObject("rastro_fio").transform;
            rastroFio.SetParent(Modelo, false);
            rastroFio.localPosition = new Vector3(0f, 0.86f, 0.45f);
            var trail = rastroFio.gameObject.AddComponent<TrailRenderer>();
            trail.material = trilMat != null ? trilMat : new Material(Shader.Find("Sprites/Default"));
            // Points live 0.18 s; over that time the width falls from 0.07 to 0 and alpha from
            // 0.85 to 0.
            trail.time = 0.18f;
            trail.minVertexDistance = 0.02f;   // pontos densos = fita continua
            trail.widthMultiplier = 1f;
            // Largura e opacidade caem com a idade.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.07f), new Keyframe(1f, 0f));
            var evanesce = new Gradient();
            evanesce.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.8f, 0.8f), 1f) },
                new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = evanesce;
            // Emission starts off; nothing in this method turns it on.
            trail.emitting = false;            // emite manualmente
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            rastroFio.gameObject.AddComponent<RastroFio>();

            // Rastro em lamina, entre um ponto da lamina e a ponta.
            Modelo.gameObject.AddComponent<RastroLamina>().Entre(topo, ponta);

            RastroMachado.Criar(Modelo, topo, ponta);

            // Lista as texturas e os floats do shader para o diagnostico.
            var texturas = new List<string>();
            var numeros = new List<string>();
            // Texture property names and the current value of each float or range property are
            // collected only for the log.
            for (int i = 0; i < mat.shader.GetPropertyCount(); i++)
                if (mat.shader.GetPropertyType(i) == ShaderPropertyType.Texture)
                    texturas.Add(mat.shader.GetPropertyName(i));
            for (int i = 0; i < mat.shader.GetPropertyCount(); i++)
                if (mat.shader.GetPropertyType(i) == ShaderPropertyType.Float
                    || mat.shader.GetPropertyType(i) == ShaderPropertyType.Range)
                    numeros.Add(mat.shader.GetPropertyName(i) + "=" + mat.GetFloat(mat.shader.GetPropertyName(i)).ToString("0.##"));
            CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Material: " + string.Join(" ", numeros) + " | keywords: " + string.Join(" ", mat.shaderKeywords));
            CeifadoraPlugin.Detalhe(string.Format("[CeifadoraObsidiana] Modelo novo: {0} vertices, {1:0.00} m; shader {2} ({3}).",
                mesh.vertexCount, ComprimentoOriginal, mat.shader.name, string.Join(",", texturas)));

            // The style component gets the same array that CriarCostas hands to the back model.
            Modelo.gameObject.AddComponent<EstiloFoice>().Pastas = Estilos;
            return Modelo;
        }

        /// <summary>Adiciona as penas guardadas ao modelo.</summary>
        static void AdicionarPenas(Transform modelo)
        {
            // No feathers unless a feather mesh was loaded.
            if (_penas == null || modelo == null) return;
            CriarPenas(modelo, _penas, _mat, _penasRaiz, _penasPonta);
        }

        /// <summary>
        /// Feather child on the model's layer with the shared blade material; PenasMoles copies the
        /// mesh before deforming it.
        /// </summary>
        public static GameObject CriarPenas(Transform modelo, Mesh penas, Material mat, float raiz, float ponta)
        {
            var p = new GameObject("penas") { layer = modelo.gameObject.layer };
            p.transform.SetParent(modelo, false);
            p.AddComponent<MeshFilter>().sharedMesh = penas;
            var r = p.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.On;
            var m = p.AddComponent<PenasMoles>();
            m.Raiz = raiz;
            m.Ponta = ponta;
            return p;
        }

        /// <summary>Modelo novo no attach_back (foice pendurada nas costas).</summary>
        public static void CriarCostas(GameObject prefab, GameObject referencia)
        {
            // Without a mesh loaded by Trocar, no back model is made.
            if (_malha == null) return;
            var back = prefab.transform.Find("attach_back");
            if (back == null)
            {
                // When the prefab lacks attach_back, one is created with the local transform of
                // the reference's attach_back, or of its attach when that is missing too.
                var src = referencia.transform.Find("attach_back") ?? referencia.transform.Find("attach");
                var go = new GameObject("attach_back");
                // The new holder starts inactive, so the model under it stays hidden until
                // something activates it.
                go.SetActive(false);
                go.layer = prefab.transform.Find("attach")?.gameObject.layer ?? prefab.layer;
                back = go.transform;
                back.SetParent(prefab.transform, false);
                if (src != null) { back.localPosition = src.localPosition; back.localRotation = src.localRotation; back.localScale = src.localScale; }
            }
            back.SetSiblingIndex(0);   // attach_back passa a ser o primeiro filho
            ModeloCostas = CriarModelo(back, _malha, _mat);
            AdicionarPenas(ModeloCostas);
            ModeloCostas.gameObject.AddComponent<EstiloFoice>().Pastas = Estilos;
            CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Foice nas costas criada (referencia: " + referencia.name + ", attach_back da referencia: " + (referencia.transform.Find("attach_back") != null ? "sim" : "nao") + ").");
        }

        /// <summary>
        /// Plain mesh child using the shared mesh and material, on the parent's layer and casting
        /// shadows.
        /// </summary>
        static Transform CriarModelo(Transform pai, Mesh mesh, Material mat)
        {
            var go = new GameObject("foice_modelo") { layer = pai.gameObject.layer };
            go.transform.SetParent(pai, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            return go.transform;
        }
    }

    /// <summary>
    /// Balanco das penas: so visual. Cada vertice da malha de penas e deslocado por uma mola
    /// amortecida que segue o centro ponderado das penas, com peso maior quanto mais abaixo de
    /// Raiz (em y local). A deformacao parte sempre da malha original, para nao se acumular.
    /// </summary>
    [DefaultExecutionOrder(650)]
    public class PenasMoles : MonoBehaviour
    {
        /// <summary>
        /// Local y where the weight is 0 and where it reaches 1.
        /// </summary>
        public float Raiz = 0.9f;
        public float Ponta = 0.65f;

        Mesh _mesh;
        Vector3[] _base, _v;
        float[] _w;
        Vector3 _centro, _p, _vel, _restAnt;
        bool _ini;

        /// <summary>
        /// Turns itself off when there is no mesh or the feather config is off; otherwise the
        /// weights are computed once.
        /// </summary>
        void Start()
        {
            var mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || !CeifadoraPlugin.CfgPenas.Value)
            {
                enabled = false;
                return;
            }
            // Works on a private copy of the mesh, so the shared mesh from CriarPenas is not
            // deformed; OnDestroy frees the copy.
            _mesh = Instantiate(mf.sharedMesh);
            _mesh.MarkDynamic();
            mf.sharedMesh = _mesh;
            _base = _mesh.vertices;
            _v = new Vector3[_base.Length];
            _w = new float[_base.Length];
            // Centro de balanco = media ponderada pelos pesos dos vertices.
            float somaPesos = 0f;
            Vector3 c = Vector3.zero;
            for (int i = 0; i < _base.Length; i++)
            {
                // With Raiz 0.9 and Ponta 0.65, y 0.9 gives weight 0, y 0.775 gives 0.5^1.4 ≈
                // 0.38, and y 0.65 or below gives 1; Max(0.01) keeps the span from being zero or
                // negative.
                float t = Mathf.Clamp01((Raiz - _base[i].y) / Mathf.Max(0.01f, Raiz - Ponta));
                _w[i] = Mathf.Pow(t, 1.4f);
                c += _base[i] * _w[i];
                somaPesos += _w[i];
            }
            // When every weight is zero the centre falls back to the mesh origin.
            _centro = somaPesos > 0 ? c / somaPesos : Vector3.zero;
        }

        void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
        }

        void LateUpdate()
        {
            if (_mesh == null) return;
            // Clamping dt keeps one long frame from throwing the spring far in a single step.
            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);

            // Mola amortecida (com um pouco de gravidade) puxando _p para o centro no mundo;
            // reinicia em saltos grandes e limita o deslocamento.
            Vector3 pos = transform.TransformPoint(_centro);
            // On the first frame, or after a jump of more than 2 m since the last one (squared
            // distance above 4), the spring snaps to the centre with no velocity.
            if (!_ini || (pos - _restAnt).sqrMagnitude > 4f) { _p = pos; _vel = Vector3.zero; _ini = true; }
            _restAnt = pos;

            // Damping is 0.35 of the critical value 2·sqrt(k) for unit mass: k = 100 gives c = 7.
            float k = CeifadoraPlugin.CfgPenasMola.Value, c = 2f * Mathf.Sqrt(k) * 0.35f;
            Vector3 acel = (pos - _p) * k - _vel * c + Physics.gravity * 0.25f;
            _vel += acel * dt;
            _p += _vel * dt;
            Vector3 off = _p - pos;

            // The offset is capped at 0.18 m times the world y scale, and _p moves back with it so
            // the spring continues from the capped point.
            float maxDesloc = 0.18f * transform.lossyScale.y;
            if (off.magnitude > maxDesloc) { off = off.normalized * maxDesloc; _p = pos + off; }

            // The world offset becomes a local vector and is added to each base vertex times its
            // weight, so vertices at the root stay in place.
            Vector3 offFoice = transform.InverseTransformVector(off);
            for (int i = 0; i < _base.Length; i++) _v[i] = _base[i] + offFoice * _w[i];
            _mesh.vertices = _v;
            _mesh.RecalculateBounds();
        }
    }
}
