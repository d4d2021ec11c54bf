/*
 * After each Player.Update, calls Golpes.Atualizar for the local player only, skipping every other
 * Player.
 */
using HarmonyLib;

namespace CeifadoraObsidiana
{
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Patch_PlayerUpdate
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Golpes.Atualizar(__instance);
        }
    }
}
