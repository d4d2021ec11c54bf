using HarmonyLib;
using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// O estilo (variante) da foice: malha, material, penas e comprimento da pasta do estilo. Na mao
    /// ou nas costas de um personagem, segue o que o ZDO dele guarda (Estilo_NoPersonagem).
    /// </summary>
    public class EstiloFoice : MonoBehaviour
    {
        public string[] Pastas;

        private int _estilo = -1;
        private bool _procurou;
        private ZNetView _nview;
        private bool _costas;

        /// <summary>Mostra o estilo; um estilo fora de Pastas mostra o 0.</summary>
        public void Setup(int estilo)
        {
            if (Pastas == null || Pastas.Length == 0) return;
            var v = ModeloFoice.Carregar(Pastas[estilo >= 0 && estilo < Pastas.Length ? estilo : 0]);
            if (v == null) return;
            _estilo = estilo;

            var mf = GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = v.Malha;
            var mr = GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = v.Mat;

            var velhas = transform.Find("penas");
            if (velhas != null) Destroy(velhas.gameObject);
            if (v.Penas != null) ModeloFoice.CriarPenas(transform, v.Penas, v.Mat, v.PenasRaiz, v.PenasPonta);

            var encaixe = GetComponent<EncaixeFoice>();
            if (encaixe != null) { encaixe.Comprimento0 = v.Comprimento; encaixe.Aplicar(); }
            var lamina = GetComponent<RastroLamina>();
            if (lamina != null) lamina.Entre(v.Topo, v.Ponta);
        }

        private void Update()
        {
            if (!_procurou)
            {
                _procurou = true;
                var dono = GetComponentInParent<Character>();
                _nview = dono != null ? Traverse.Create(dono).Field("m_nview").GetValue<ZNetView>() : null;
                _costas = GetComponent<EncaixeFoice>()?.NasCostas ?? false;
            }
            if (_nview == null || !_nview.IsValid()) return;
            int estilo = _nview.GetZDO().GetInt(_costas ? Estilo_NoPersonagem.HCostas : Estilo_NoPersonagem.HMao, 0);
            if (estilo != _estilo) Setup(estilo);
        }
    }
}
