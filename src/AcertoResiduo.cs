using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// Dois reforcos contra o "residuo" de um golpe so.
    ///
    /// 1) AddRootMotion: durante o giro, o movimento da animacao de ataque e escalado por
    ///    CfgEscalaAvancoGolpe3. O passo proprio do golpe (AvancoPendente) e somado uma vez
    ///    e depois zerado.
    ///
    /// 2) Um acerto por golpe: enquanto o DoMeleeAttack do jogador com foice roda, o Prefix
    ///    bloqueia o Damage repetido do mesmo objeto (ja registrado em Atingidos).
    /// </summary>

    [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
    public static class Patch_AddRootMotion_Avanco
    {
        /// <summary>
        /// This runs for every root-motion step of every character, so the first check returns
        /// early unless the character is the local player.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Character __instance, ref Vector3 __0)
        {
            if (__instance != Player.m_localPlayer) return;

            // O kick do Golpe 3 tambem e movimento a frente da animacao: o corte fica mais longo.
            if (Golpes.GiroAtivo && Golpes.Proprio && __instance.InAttack())
                __0 *= Mathf.Max(0f, Golpes.CfgEscalaAvancoGolpe3.Value);

            // The pending step is added to a single root-motion call and then cleared, so it is
            // applied once, however many frames the attack lasts.
            if (Golpes.AvancoPendente == Vector3.zero) return;
            __0 += Golpes.AvancoPendente;
            Golpes.AvancoPendente = Vector3.zero;
        }
    }

    /// <summary>Marca o intervalo do DoMeleeAttack do jogador com foice.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    public static class UmAcertoPorGolpe
    {
        /// <summary>
        /// Instance IDs of characters already damaged in this swing. Add returns false for a repeat
        /// ID, which blocks that hit.
        /// </summary>
        public static readonly HashSet<int> Atingidos = new();

        public static bool Dentro;

        public static ConfigEntry<bool> CfgLigado;

        /// <summary>
        /// Priority.First opens the window before other patches of this method run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static void Prefix(Attack __instance)
        {
            var who = Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>();
            // The window opens only for the local player holding the scythe. A null CfgLigado
            // counts as enabled.
            Dentro = who != null && who == Player.m_localPlayer && Golpes.ComFoice(who)
                && (CfgLigado == null || CfgLigado.Value);
        }

        /// <summary>
        /// Priority.Last closes the window after every other postfix. Damage dealt outside
        /// DoMeleeAttack is never filtered.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix() => Dentro = false;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Patch_Damage_UmAcerto
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static bool Prefix(Character __instance, HitData hit)
        {
            // Damage is filtered only inside the window, and damage to the local player is never
            // filtered.
            if (!UmAcertoPorGolpe.Dentro || __instance == null || __instance == Player.m_localPlayer)
                return true;

            if (UmAcertoPorGolpe.Atingidos.Add(__instance.GetInstanceID()))
                return true;   // primeiro acerto deste corte

            return false;      // ja acertado neste corte: o residuo nao conta
        }
    }
}
