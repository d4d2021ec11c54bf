using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CeifadoraObsidiana
{
    /// <summary>Rastro no fio: o TrailRenderer ao lado emite so enquanto o dono ataca.</summary>
    public class RastroFio : MonoBehaviour
    {
        private TrailRenderer _trail;
        private Character _dono;

        private void Start()
        {
            _trail = GetComponent<TrailRenderer>();
            _dono = GetComponentInParent<Character>();
        }

        private void Update()
        {
            if (_trail != null) _trail.emitting = _dono != null && _dono.InAttack();
        }
    }

    /// <summary>
    /// Rastro em lamina: enquanto o dono ataca, guarda as ultimas posicoes de Base e Ponta (pontos do
    /// modelo) e monta uma fita entre elas; a fita se esvazia quando o golpe acaba.
    /// </summary>
    [DefaultExecutionOrder(700)]
    public class RastroLamina : MonoBehaviour
    {
        public Vector3 Base;
        public Vector3 Ponta;

        /// <summary>A fita vai da ponta ate a Base, a 60% do caminho do topo a ponta.</summary>
        public void Entre(Vector3 topo, Vector3 ponta)
        {
            Ponta = ponta;
            Base = Vector3.Lerp(topo, ponta, 0.6f);
        }

        // Quadros guardados na fita.
        private const int Max = 12;
        private readonly List<Vector3> _bases = new List<Vector3>();
        private readonly List<Vector3> _pontas = new List<Vector3>();
        private Mesh _malha;
        private GameObject _fita;
        private Character _dono;

        private void Start()
        {
            _dono = GetComponentInParent<Character>();
            // A fita fica no mundo, fora do modelo: os pontos ja vem em coordenadas do mundo.
            _fita = new GameObject("rastro_lamina");
            _malha = new Mesh { name = "rastro_lamina" };
            _fita.AddComponent<MeshFilter>().sharedMesh = _malha;
            var r = _fita.AddComponent<MeshRenderer>();
            r.sharedMaterial = GetComponentInChildren<TrailRenderer>(true)?.sharedMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        private void OnDestroy()
        {
            if (_fita != null) Destroy(_fita);
            if (_malha != null) Destroy(_malha);
        }

        private void LateUpdate()
        {
            if (_malha == null) return;
            if (_dono == null || !_dono.InAttack())
            {
                if (_bases.Count > 0) { _bases.Clear(); _pontas.Clear(); _malha.Clear(); }
                return;
            }
            _bases.Add(transform.TransformPoint(Base));
            _pontas.Add(transform.TransformPoint(Ponta));
            if (_bases.Count > Max) { _bases.RemoveAt(0); _pontas.RemoveAt(0); }
            int n = _bases.Count;
            if (n < 2) return;

            var v = new Vector3[n * 2];
            var uv = new Vector2[n * 2];
            var tri = new int[(n - 1) * 6];
            for (int i = 0; i < n; i++)
            {
                v[2 * i] = _bases[i]; v[2 * i + 1] = _pontas[i];
                uv[2 * i] = new Vector2(i / (n - 1f), 0f); uv[2 * i + 1] = new Vector2(i / (n - 1f), 1f);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int k = 6 * i, a = 2 * i;
                tri[k] = a; tri[k + 1] = a + 1; tri[k + 2] = a + 2;
                tri[k + 3] = a + 1; tri[k + 4] = a + 3; tri[k + 5] = a + 2;
            }
            _malha.Clear();
            _malha.vertices = v;
            _malha.uv = uv;
            _malha.triangles = tri;
            _malha.RecalculateBounds();
        }
    }

    /// <summary>O rastro de arma do proprio jogo no modelo novo, de topo a ponta; TrailOn/TrailOff o ligam.</summary>
    internal static class RastroMachado
    {
        public static void Criar(Transform modelo, Vector3 topo, Vector3 ponta)
        {
            // O material vem do rastro velho do attach, que Trocar desligou.
            var velho = modelo.parent != null ? modelo.parent.GetComponentsInChildren<MeleeWeaponTrail>(true).FirstOrDefault() : null;
            var mat = velho != null ? Traverse.Create(velho).Field("_material").GetValue<Material>() : null;

            var go = new GameObject("rastro_machado") { layer = modelo.gameObject.layer };
            go.transform.SetParent(modelo, false);
            var b = new GameObject("base").transform;
            b.SetParent(go.transform, false);
            b.localPosition = topo;
            var p = new GameObject("ponta").transform;
            p.SetParent(go.transform, false);
            p.localPosition = ponta;

            var t = go.AddComponent<MeleeWeaponTrail>();
            var tr = Traverse.Create(t);
            tr.Field("_material").SetValue(mat);
            tr.Field("_base").SetValue(b);
            tr.Field("_tip").SetValue(p);
        }
    }
}
