/*
 * Binds every config entry, applies all Harmony patches in the assembly, and subscribes CriarItem
 * to Jotunn's vanilla-prefabs event. When that event fires, CriarItem clones the game's BattleAxe
 * under the plug-in's name and takes its attacks from other vanilla weapons chosen by the Golpes
 * switches. It then replaces the model with the styles found under the dll's "modelo" folder and
 * registers the result through ItemManager. The static Prefabs list doubles as a guard, so a
 * repeated event creates nothing new. The config entries are static fields that other classes read
 * after Awake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// Classe de partida: o carregador cria o plug-in, que liga a configuracao, os remendos e, quando
    /// os prefabs do jogo ficam prontos, cria a foice uma vez (clone do machado com o modelo novo).
    /// </summary>
    [BepInPlugin(Guid, Nome, Versao)]
    public class CeifadoraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance below.
        /// </summary>
        public const string Guid = "ceifadora.obsidiana";
        public const string Nome = "CeifadoraObsidiana";
        public const string Versao = "1.0.0";

        // Prefabs do jogo usados como base.
        public const string Machado = "BattleAxe";
        public const string Atgeir = "Atgeir";
        public const string Espadao = "Greatsword";
        public const string Machados = "DualAxes";
        public const string FoiceDoJogo = "Scythe";

        /// <summary>Nomes dos prefabs de item que o plug-in adiciona.</summary>
        public static readonly List<string> Prefabs = new List<string>();

        /// <summary>
        /// Null until Awake binds them. Readers that run earlier get null.
        /// </summary>
        public static ConfigEntry<bool> CfgPenas;
        public static ConfigEntry<float> CfgPenasMola;
        public static ConfigEntry<bool> CfgTexturaPixel;
        public static ConfigEntry<float> CfgLisura;
        public static ConfigEntry<float> CfgRelevo;
        public static ConfigEntry<float> CfgBrilho;

        private string _pasta;

        /// <summary>Linha de detalhe no log.</summary>
        public static void Detalhe(string s) => Jotunn.Logger.LogInfo(s);

        private void Awake()
        {
            CfgPenas = Config.Bind("Visual", "Penas", true, "As penas balancam com o movimento (false = paradas).");
            CfgPenasMola = Config.Bind("Visual", "PenasMola", 100f, "Rigidez da mola das penas. Maior = balancam menos e voltam mais rapido.");
            CfgTexturaPixel = Config.Bind("Visual", "TexturaPixel", false, "Usa as texturas pixeladas (foice_albedo_pixel.png), se existirem. Precisa reiniciar.");
            CfgLisura = Config.Bind("Visual", "Lisura", 0.6f, "Lisura do metal, de 0 (fosco) a 1 (espelhado). Precisa reiniciar.");
            CfgRelevo = Config.Bind("Visual", "Relevo", 1f, "Forca do relevo da textura (normal map). 0 = liso. Precisa reiniciar.");
            CfgBrilho = Config.Bind("Visual", "Brilho", 0f, "Brilho proprio da foice (emissao). 0 = desligado. Precisa reiniciar.");
            // Entries owned by other classes are bound here, before Golpe3.Init and before
            // PatchAll, so patches and Init find them set.
            UmAcertoPorGolpe.CfgLigado = Config.Bind("Golpes", "UmAcertoPorGolpe", true,
                "Cada inimigo leva dano uma vez so em cada golpe (o residuo do mesmo golpe nao conta).");
            Golpe3.CfgClipe = Config.Bind("Golpe3", "Clipe", "auto",
                "Clipe do pacote ceifadora_golpes usado no golpe 3 proprio. auto = Golpe_Mixamo_360 (ou outro do pacote). Ceifadora_Golpe3 = o clipe proprio, com a lamina na trilha modelo/golpe3_trilha.txt. Precisa reiniciar.");
            Golpe3.CfgAcerto = Config.Bind("Golpe3", "Acerto", 0f,
                "Segundo do impacto no clipe do golpe 3 proprio. 0 = o do clipe (ou o da trilha).");
            Golpe3.CfgDuasMaos = Config.Bind("Golpe3", "DuasMaos", false,
                "Golpes de uma mao (golpe 3 com clipe de fora e golpes do Mixamo): true = as duas maos ficam na haste mesmo assim.");
            AjusteFoice.Init(Config);
            Golpes.Init(Config);
            Golpes.InitModo4(Config);

            // Folder of the plug-in dll. The model folder and its styles are looked up under it.
            _pasta = Path.GetDirectoryName(Info.Location);
            Golpe3.Init(_pasta);
            // Patches every [HarmonyPatch] class in this assembly at once.
            new Harmony(Guid).PatchAll(typeof(CeifadoraPlugin).Assembly);
            PrefabManager.OnVanillaPrefabsAvailable += CriarItem;
            Detalhe("[CeifadoraObsidiana] Carregado de " + _pasta + ".");
        }

        /// <summary>Estilos: modelo/ e o 0; cada subpasta com foice.malha e o seguinte, na ordem dos nomes.</summary>
        private static string[] Estilos(string pasta)
        {
            // For modelo/ with subfolders "b" and "a", both holding foice.malha, the result is
            // [modelo, modelo/a, modelo/b]. Subfolders without foice.malha are left out. A missing
            // folder gives only [modelo].
            var subpastas = Directory.Exists(pasta)
                ? Directory.GetDirectories(pasta).Where(d => File.Exists(Path.Combine(d, "foice.malha"))).OrderBy(d => d, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
            return new[] { pasta }.Concat(subpastas).ToArray();
        }

        private static Attack Ataque(GameObject arma, bool secundario)
        {
            var s = arma?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // Any missing link (no prefab, no ItemDrop, no attack) gives null, so the caller's ??
            // keeps the clone's own attack.
            return (secundario ? s?.m_secondaryAttack : s?.m_attack)?.Clone();
        }

        private void CriarItem()
        {
            // The event can fire more than once. The name already in Prefabs means the item
            // exists.
            if (Prefabs.Contains(Nome)) return;
            var pm = PrefabManager.Instance;
            var machado = pm.GetPrefab(Machado);
            if (machado == null)
            {
                Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Machado do jogo nao encontrado; a foice nao foi criada.");
                return;
            }

            var prefab = pm.CreateClonedPrefab(Nome, machado);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // O que os textos de Golpes.InitModo4 descrevem: o combo de 4 das machadinhas e o especial
            // em 3 partes do espadao, ou os golpes do machado e o giro da atgeir.
            shared.m_attack = Ataque(Golpes.Modo4 ? pm.GetPrefab(Machados) : machado, false) ?? shared.m_attack;
            // Especial3 takes the greatsword's primary attack as the special, otherwise the
            // atgeir's secondary attack.
            shared.m_secondaryAttack = (Golpes.Especial3 ? Ataque(pm.GetPrefab(Espadao), false) : Ataque(pm.GetPrefab(Atgeir), true)) ?? shared.m_secondaryAttack;

            string pastaModelo = Path.Combine(_pasta, "modelo");
            // A null model means nothing was swapped. Alignment and the back model are then
            // skipped, but the item is still registered.
            var modelo = ModeloFoice.Trocar(prefab, pastaModelo, Estilos(pastaModelo));
            if (modelo != null)
            {
                AjusteFoice.Alinhar(modelo, prefab, false);
                // The back model is built from the game's scythe, or from the axe when that prefab
                // is missing.
                ModeloFoice.CriarCostas(prefab, pm.GetPrefab(FoiceDoJogo) ?? machado);
                AjusteFoice.Alinhar(ModeloFoice.ModeloCostas, prefab, true);
            }

            ItemManager.Instance.AddItem(new CustomItem(prefab, false, new ItemConfig
            {
                Name = "Ceifadora Obsidiana",
                Description = "Foice de obsidiana: golpes largos e um ultimo golpe que gira."
            }));
            Prefabs.Add(prefab.name);
            // Reads m_attack without a null check. It holds at least the cloned axe's attack
            // because of the ?? above.
            Detalhe($"[CeifadoraObsidiana] Item {prefab.name} criado: golpe {shared.m_attack.m_attackAnimation} ({shared.m_attack.m_attackChainLevels}), especial {shared.m_secondaryAttack?.m_attackAnimation}, {ModeloFoice.Estilos?.Length ?? 0} estilo(s).");
        }
    }
}
