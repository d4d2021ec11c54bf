/*
 * Loading checks on the shared "jogo" fixture: the written config holds the expected sections and
 * default lines, the Harmony patches are in place, and the item prefab has the scythe model on
 * both attach points. The prefab must also carry the expected attack animations, two styles and
 * the six bundle clips.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CeifadoraObsidiana.Testes
{
    [Collection("jogo")]
    public class Carga
    {
        readonly Partida _p;
        public Carga(Partida p) { _p = p; }

        [Fact]
        public void CarregaConfiguracaoRemendosItemEstilosEPacote()
        {
            // The config is searched as raw text, so every entry must match exactly, spacing
            // included, as in "PenasMola = 100".
            string cfg = File.ReadAllText(_p.Cfg);
            foreach (var s in new[] { "[Encaixe]", "[Golpes]", "[Visual]", "UmAcertoPorGolpe = true", "PenasMola = 100", "Comprimento = 2",
                         "EstiloDoUltimoGolpe4 = proprio", "EspecialEm3Partes = false", "VelocidadeMixamo = 0.92", "Acerto = 0", "DuasMaos = false" })
                Assert.Contains(s, cfg);

            var patch = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "Update"));
            Assert.Contains(patch.Postfixes, x => x.owner == CeifadoraPlugin.Guid);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemStand), "SetVisualItem")));

            var prefab = ObjectDB.instance.GetItemPrefab(Partida.Item);
            Assert.Contains(Partida.Item, CeifadoraPlugin.Prefabs);
            Assert.NotNull(prefab.transform.Find("attach").Find("foice_modelo"));
            Assert.NotNull(prefab.transform.Find("attach_back").Find("foice_modelo"));
            Assert.Equal("battleaxe", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation);
            Assert.Equal("atgeir_secondary", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.m_attackAnimation);
            Assert.Equal(2, ModeloFoice.Estilos.Length);
            // The bundle keys are sorted before comparing, so only the set of clips matters.
            Assert.Equal(new[] { "Ceifadora_Golpe3", "Especial_1", "Especial_2", "Especial_3", "Golpe_Mixamo_360", "Golpe_Mixamo_4" },
                Golpe3.Bundle.Keys.OrderBy(k => k));
            Assert.Equal("Ceifadora_Golpe3", Golpe3.Clipe.name);
        }
    }
}
