/*
 * Keeps weapon variant styles in sync. A Harmony postfix on Humanoid.SetupVisEquipment writes the
 * variants of the right-hand item and the hidden right item into the character's ZDO, under two
 * hashed keys. Another postfix on ItemStand.SetVisualItem, found at runtime, reads that call's int
 * "variant" argument. It passes the value to Estilos.Aplicar, which calls Setup on each
 * EstiloFoice under the stand's visual item.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CeifadoraObsidiana
{
    internal static class Estilos
    {
        /// Aplica o estilo a todos os EstiloFoice do objeto, inclusive os inativos.
        public static void Aplicar(UnityEngine.GameObject go, int estilo)
        {
            if (go == null) return;
            EstiloFoice[] fs = go.GetComponentsInChildren<EstiloFoice>(true);
            for (int i = 0; i < fs.Length; i++)
            {
                fs[i].Setup(estilo);
            }
        }

        /// <summary>
        /// Returns the position of the first parameter with this name and type int, or -1 if there
        /// is none. Prepare treats -1 as the signal to disable the stand patch.
        /// </summary>
        public static int Indice(MethodBase m, string nome)
        {
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].Name == nome && ps[i].ParameterType == typeof(int)) return i;
            }
            return -1;
        }
    }

    // Guarda no ZDO do personagem a variante da arma na mao e da guardada nas costas.
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class Estilo_NoPersonagem
    {
        /// <summary>
        /// Hashed once from fixed strings, so any reader hashing the same string finds these keys.
        /// </summary>
        public static readonly int HMao = "ceifadora_estilo_mao".GetStableHashCode();
        public static readonly int HCostas = "ceifadora_estilo_costas".GetStableHashCode();
        private static readonly FieldInfo _dir = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo _escDir = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        private static readonly FieldInfo _nview = AccessTools.Field(typeof(Character), "m_nview");

        private static void Postfix(Humanoid __instance)
        {
            var nv = _nview?.GetValue(__instance) as ZNetView;
            // Only the owning client writes, so remote copies of the character never overwrite the
            // ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var zdo = nv.GetZDO();

            // An empty slot yields 0, the same as the GetInt default, so an absent key with
            // nothing equipped causes no write.
            int emMao = (_dir?.GetValue(__instance) as ItemDrop.ItemData)?.m_variant ?? 0;
            int nasCostas = (_escDir?.GetValue(__instance) as ItemDrop.ItemData)?.m_variant ?? 0;
            if (zdo.GetInt(HMao, 0) != emMao) zdo.Set(HMao, emMao);
            if (zdo.GetInt(HCostas, 0) != nasCostas) zdo.Set(HCostas, nasCostas);
        }
    }

    // Suporte de armas: aplica a variante ao item exposto.
    [HarmonyPatch]
    internal static class Estilo_NoSuporte
    {
        private static int _indice = -1;
        private static readonly FieldInfo _visual = AccessTools.Field(typeof(ItemStand), "m_visualItem");
        private static MethodBase _metodo;

        /// <summary>
        /// Returning false makes Harmony skip this patch, so Postfix only runs with a valid _indice and
        /// _visual.
        /// </summary>
        private static bool Prepare()
        {
            _metodo = AccessTools.GetDeclaredMethods(typeof(ItemStand))
                .FirstOrDefault(m => m.Name == "SetVisualItem");
            // Takes the first declared overload named SetVisualItem, so only that overload's
            // parameters are checked.
            _indice = _metodo != null ? Estilos.Indice(_metodo, "variant") : -1;
            if (_indice < 0 || _visual == null)
            {
                Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Estilos: ItemStand.SetVisualItem nao encontrado; estilo no suporte desligado.");
            }
            return _indice >= 0 && _visual != null;
        }

        private static MethodBase TargetMethod() => _metodo;

        private static void Postfix(ItemStand __instance, object[] __args)
        {
            // __args follows declaration order, so _indice selects the variant argument. A stand
            // with no visual item passes null, which Aplicar returns on.
            if (__args[_indice] is int variant) Estilos.Aplicar(_visual.GetValue(__instance) as UnityEngine.GameObject, variant);
        }
    }
}
