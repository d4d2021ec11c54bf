/*
 * Changes how the local player's strikes play out while a weapon listed in CeifadoraPlugin.Prefabs
 * is held: it binds the settings, swaps animation clips through an AnimatorOverrideController,
 * scales the animator speed and widens melee hits. Atualizar, called with the player, watches the
 * config file and swaps the animator's controller in, or back out when the settings stop asking
 * for a swap. The Harmony patches read private attack state through Traverse. The StartAttack
 * patch records the chain level and whether the last-strike spin is on, the animation-event
 * patches apply Mult to the animator speed, and the DoMeleeAttack patch changes angle, range,
 * damage and push for one hit and restores them afterwards. Init must run before any style
 * property is read, and InitModo4 sets the file the watcher rereads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CeifadoraObsidiana
{
    /// <summary>
    /// Settings and shared state live in static fields that the patch classes below read and write
    /// directly, so there is one set of state, used only for the local player.
    /// </summary>
    internal static class Golpes
    {
        public static ConfigEntry<float> CfgVelNormal;
        public static ConfigEntry<bool> CfgTrocarUltimo;
        public static ConfigEntry<float> CfgVelGiro;
        public static ConfigEntry<bool> CfgEspelhar;
        public static ConfigEntry<float> CfgAlcanceExtraGiro;
        public static ConfigEntry<string> CfgClipeUltimo;
        public static ConfigEntry<string> CfgClipeGiro;
        public static ConfigEntry<string> CfgEstilo;
        public static ConfigEntry<string> CfgClipeCeifada;
        public static ConfigEntry<float> CfgVelCeifada;
        public static ConfigEntry<float> CfgVelAvanco;
        public static ConfigEntry<float> CfgDistAvanco;
        public static ConfigEntry<float> CfgDanoAvanco;
        public static ConfigEntry<string> CfgSentidoAvanco;

        // estilo proprio: o ultimo golpe e feito do zero (Golpe3.cs)
        public static ConfigEntry<float> CfgVelGolpe3;
        public static ConfigEntry<float> CfgEscalaAvancoGolpe3;

        // combo de 4 golpes (2 do machado + 2 do Mixamo) e especial em 3 partes
        public static ConfigEntry<bool> CfgModo4;
        // ligado = especial do Mixamo em 3 partes; desligado = giro da atgeir
        public static ConfigEntry<bool> CfgEspecial3;
        /// <summary>
        /// Set at each successful StartAttack to whether the attack is the secondary one, so UmaMao
        /// can tell the special from the combo.
        /// </summary>
        public static bool EspecialAtual;
        public static ConfigEntry<string> CfgMapa4;
        public static ConfigEntry<string> CfgAcertos4;
        public static ConfigEntry<float> CfgVelMixamo;
        public static ConfigEntry<float> CfgDano3;
        public static ConfigEntry<float> CfgDano4;
        public static ConfigEntry<float> CfgDanoEspFinal;
        public static ConfigEntry<float> CfgEmpurrao3;

        /// <summary>
        /// Set only by InitModo4; while it is null VigiarConfig returns at once, so live reloading
        /// needs InitModo4 to have run.
        /// </summary>
        private static ConfigFile _cfg;
        // a config e relida quando o arquivo muda, sem reiniciar o jogo
        private static DateTime _cfgData;
        /// <summary>
        /// Unscaled time before which VigiarConfig skips its check, so the file date is read at
        /// most once per second, even while the game is paused.
        /// </summary>
        private static float _proxConf;
        /// <summary>
        /// Snapshots of Acertos4 and Animacoes2 from the last check; a differing value after a
        /// reload sets _remontar.
        /// </summary>
        private static string _ultAcertos;
        private static string _ultMapa;
        /// <summary>
        /// Asks Atualizar to undo every controller swap once the player is out of an attack, so the
        /// next pass builds overrides from the new map and hit times.
        /// </summary>
        private static bool _remontar;

        /// <summary>
        /// Entries are read through .Value on each use, so after a reload most of them apply at
        /// once; the map and hit times are baked into the override and also need _remontar.
        /// </summary>
        public static void InitModo4(ConfigFile c)
        {
            _cfg = c;
            CfgModo4 = c.Bind("Combo4", "Ativar", true,
                "Combo de 4 golpes (2 do machado + 2 do Mixamo) e especial em 3 partes (aperte o especial 3 vezes).");
            CfgEspecial3 = c.Bind("Combo4", "EspecialEm3Partes", false,
                "false = especial e o giro da atgeir (foice para fora do corpo); true = especial do Mixamo em 3 partes. Precisa reiniciar.");
            // Pairs of game clip=replacement separated by ';', parsed by Pares; each key is
            // matched against the original clip name of an override entry in MontarModo4.
            CfgMapa4 = c.Bind("Combo4", "Animacoes2",
                "DualAxes Attack 1=BattleAxe1; " +
                "DualAxes Attack 2 2=BattleAxe2; " +
                "DualAxes Attack 3 2=Golpe_Mixamo_360; " +
                "DualAxes Attack 4=Golpe_Mixamo_4; " +
                "Greatsword BaseAttack (1)=Especial_1; " +
                "Greatsword BaseAttack (2)=Especial_2; " +
                "Greatsword BaseAttack (3)=Especial_3",
                "Qual animacao entra em cada golpe (original=nova). Precisa reiniciar.");
            // Pairs of replacement clip=seconds; a missing or unreadable value makes MontarModo4
            // use half the clip length.
            CfgAcertos4 = c.Bind("Combo4", "Acertos4",
                "Golpe_Mixamo_360=1.1; " +     // 3o golpe
                "Golpe_Mixamo_4=0.8; " +       // 4o
                "Especial_1=0.90; Especial_2=0.55; Especial_3=0.30",
                "Segundo do dano em cada animacao do Mixamo. Pode mudar com o jogo aberto: salve o arquivo e o proximo golpe ja usa o valor novo.");
            CfgVelMixamo = c.Bind("Combo4", "VelocidadeMixamo", 0.92f,
                "Velocidade dos golpes 3, 4 e do especial.");
            CfgDano3 = c.Bind("Combo4", "Dano3oGolpe", 1.3f, "Multiplicador de dano do 3o golpe.");
            CfgDano4 = c.Bind("Combo4", "Dano4oGolpe", 2f, "Multiplicador de dano do 4o golpe (o ultimo).");
            CfgEmpurrao3 = c.Bind("Combo4", "Empurrao3oGolpe", 0.2f,
                "Empurrao do 3o golpe nos inimigos (1 = normal, 0.2 = bem pouco), para o 4o golpe ainda acertar.");
            CfgDanoEspFinal = c.Bind("Combo4", "DanoUltimaParteEspecial", 1.5f,
                "Multiplicador de dano da 3a parte do especial.");
        }

        /// <summary>
        /// Turns "a=b; c=d" into {a:b, c:d} with both sides trimmed. Null becomes empty text, and
        /// segments without exactly one '=' (an empty piece after a trailing ';', or "x=y=z") are
        /// dropped. A key given twice makes ToDictionary throw ArgumentException.
        /// </summary>
        private static Dictionary<string, string> Pares(string s)
        {
            return (s ?? "").Split(';').Select(x => x.Split('=')).Where(x => x.Length == 2)
                .ToDictionary(x => x[0].Trim(), x => x[1].Trim());
        }

        /// <summary>
        /// True only when the last-strike swap is on and the style text matches e, ignoring case
        /// and surrounding spaces; with the swap off every style property is false.
        /// </summary>
        private static bool Estilo(string e)
        {
            return CfgTrocarUltimo.Value &&
                   string.Equals((CfgEstilo.Value ?? "").Trim(), e, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Ceifada => Estilo("ceifada");

        /// <summary>
        /// Needs the config on and at least one clip in Golpe3.Bundle, so an empty bundle falls
        /// back to the normal combo even with Ativar true. The null check lets it be read before
        /// InitModo4 has bound the entry.
        /// </summary>
        public static bool Modo4 =>
            CfgModo4 != null && CfgModo4.Value && Golpe3.Bundle.Count > 0;

        /// <summary>
        /// True only in Modo4 with EspecialEm3Partes on; Mult and the DoMeleeAttack patch use it to
        /// decide whether the special is changed at all.
        /// </summary>
        public static bool Especial3 => Modo4 && CfgEspecial3 != null && CfgEspecial3.Value;

        // golpes do Mixamo: o 3o e o 4o do combo e o especial em 3 partes
        public static bool UmaMao =>
            Modo4 && (EspecialAtual && Especial3 || (!EspecialAtual && NivelAtual >= 2));

        /// <summary>
        /// The custom last strike needs both the style and a loaded Golpe3.Clipe.
        /// </summary>
        public static bool Proprio => Estilo("proprio") && Golpe3.Clipe != null;

        /// <summary>
        /// Also chosen when the style is proprio but Golpe3.Clipe is null, so a missing custom clip
        /// falls back to the forward-step style.
        /// </summary>
        public static bool Avanco => Estilo("avanco") || (Estilo("proprio") && Golpe3.Clipe == null);

        /// <summary>
        /// For ceifada this is the trimmed body clip, empty by default; with it empty, Atualizar
        /// makes no swap for that style outside Modo4.
        /// </summary>
        private static string ClipeAlvo => Ceifada
            ? (CfgClipeCeifada.Value ?? "").Trim()
            : CfgClipeGiro.Value;

        /// <summary>
        /// Estilo dereferences CfgTrocarUltimo and CfgEstilo, so this has to run before any style
        /// property or Mult is read.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            CfgVelNormal = c.Bind("Golpes", "VelocidadeGolpes", 1f,
                "Velocidade dos golpes normais (1 = como o machado do jogo; 1.25 = 25% mais rapido).");
            CfgTrocarUltimo = c.Bind("Golpes", "UltimoGolpeGiratorio", true,
                "O ultimo golpe do combo vira um giro em volta do personagem.");
            CfgVelGiro = c.Bind("Golpes", "VelocidadeGiro", 1.4f, "Velocidade do giro do ultimo golpe.");
            CfgEspelhar = c.Bind("Golpes", "GiroNoSentidoContrario", true,
                "O giro do ultimo golpe vai no sentido contrario do giro do especial.");
            CfgAlcanceExtraGiro = c.Bind("Golpes", "AlcanceExtraGiro", 0.5f,
                "Alcance extra (m) do giro do ultimo golpe.");
            CfgClipeUltimo = c.Bind("Golpes", "ClipeDoUltimoGolpe", "BattleAxe_Combo3",
                "Animacao do jogo que e trocada pelo giro (precisa reiniciar).");
            CfgClipeGiro = c.Bind("Golpes", "ClipeDoGiro", "Atgeir360Attack",
                "Animacao do jogo usada no giro (precisa reiniciar).");
            CfgEstilo = c.Bind("Golpes", "EstiloDoUltimoGolpe4", "proprio",
                "proprio = golpe feito do zero (gira, avanca e bate a foice no chao a frente; precisa do pacote ceifadora_golpes). avanco = continua o giro do 2o golpe, avanca e golpeia para frente com muito dano. ceifada = arcos largos guiados. giro = giro de 360 graus antigo.");
            CfgClipeCeifada = c.Bind("Golpes", "ClipeDoCorpoNaCeifada", "",
                "Animacao do corpo na ceifada. Vazio = a do proprio machado (BattleAxe_Combo3). Precisa reiniciar.");
            CfgVelCeifada = c.Bind("Golpes", "VelocidadeCeifada", 1.15f,
                "Velocidade do ultimo golpe no estilo ceifada.");
            CfgVelAvanco = c.Bind("Golpes", "VelocidadeAvanco", 1.3f,
                "Velocidade do ultimo golpe no estilo avanco.");
            CfgDistAvanco = c.Bind("Golpes", "DistanciaAvanco", 2.5f,
                "Estilo avanco: quanto (m) o personagem avanca para frente durante o giro.");
            CfgDanoAvanco = c.Bind("Golpes", "DanoExtraAvanco", 1.6f,
                "Estilo avanco: multiplicador de dano do ultimo golpe (1.6 = 60% a mais).");
            CfgVelGolpe3 = c.Bind("Golpes", "VelocidadeGolpe3Proprio", 1f,
                "Velocidade do 3o golpe feito do zero (estilo proprio).");
            CfgEscalaAvancoGolpe3 = c.Bind("Golpes", "AvancoGolpe3Proprio", 1f,
                "Quanto do avanco do 3o golpe proprio e usado (1 = ~2 m, 0.5 = metade, 0 = parado).");
            CfgSentidoAvanco = c.Bind("Golpes", "SentidoDoGiroNoAvanco", "auto",
                "auto = continua girando no mesmo sentido em que o 2o golpe termina (medido no jogo). normal / espelhado = forca um sentido.");
        }

        /// <summary>
        /// A null humanoid, no weapon or no drop prefab all give false.
        /// </summary>
        public static bool ComFoice(Humanoid h)
        {
            var w = h?.GetCurrentWeapon();
            return w?.m_dropPrefab != null && CeifadoraPlugin.Prefabs.Contains(w.m_dropPrefab.name);
        }

        /// <summary>
        /// These helpers read private fields through Traverse; a null attack gives level -1 and
        /// zero levels, so callers need no null check.
        /// </summary>
        public static Attack AtaqueAtual(Humanoid h) =>
            Traverse.Create(h).Field("m_currentAttack").GetValue<Attack>();

        public static bool Secundario(Humanoid h) =>
            Traverse.Create(h).Field("m_currentAttackIsSecondary").GetValue<bool>();

        public static int Nivel(Attack a) =>
            a != null ? Traverse.Create(a).Field("m_currentAttackCainLevel").GetValue<int>() : -1;

        public static int Niveis(Attack a) =>
            a != null ? Traverse.Create(a).Field("m_attackChainLevels").GetValue<int>() : 0;

        /// <summary>
        /// With 3 chain levels, level 2 is last and levels 0 and 1 are not; a one-level attack
        /// never counts as last.
        /// </summary>
        public static bool Ultimo(Attack a) => a != null && Niveis(a) > 1 && Nivel(a) >= Niveis(a) - 1;

        /// <summary>
        /// Anything other than the local player with the scythe in an attack gets 1, which leaves
        /// other characters' speeds untouched.
        /// </summary>
        public static float Mult(Humanoid h)
        {
            if (!(h is Player p) || p != Player.m_localPlayer || !ComFoice(h))
            {
                return 1f;
            }

            var atq = AtaqueAtual(h);
            if (atq == null)
            {
                return 1f;
            }

            // In Modo4, levels 0 and 1 use VelocidadeGolpes and levels 2 and up use
            // VelocidadeMixamo; with defaults that is 1 for the first two strikes and 0.92 for the
            // last two.
            if (Modo4)
            {
                // secundario: so o especial do Mixamo muda de velocidade
                if (Secundario(h))
                {
                    return Especial3 ? CfgVelMixamo.Value : 1f;
                }

                return Nivel(atq) >= 2 ? CfgVelMixamo.Value : CfgVelNormal.Value;
            }

            // especial: mantem a velocidade do jogo
            if (Secundario(h))
            {
                return 1f;
            }

            if (CfgTrocarUltimo.Value && Ultimo(atq))
            {
                // The first matching style wins: proprio, then ceifada, then avanco, else the old
                // spin; style avanco with defaults gives 1.3.
                return Proprio ? CfgVelGolpe3.Value : Ceifada ? CfgVelCeifada.Value : Avanco ? CfgVelAvanco.Value : CfgVelGiro.Value;
            }

            return CfgVelNormal.Value;
        }

        /// <summary>
        /// One override per original controller, so animators sharing a controller reuse it; only
        /// _remontar empties this cache.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, AnimatorOverrideController> _cache =
            new Dictionary<RuntimeAnimatorController, AnimatorOverrideController>();
        /// <summary>
        /// Original controller for each animator now running an override; being a key here is how
        /// Atualizar knows a swap is in place.
        /// </summary>
        private static readonly Dictionary<Animator, RuntimeAnimatorController> _originais =
            new Dictionary<Animator, RuntimeAnimatorController>();

        public static Animator AnimatorDe(Character c) =>
            Traverse.Create(c).Field("m_animator").GetValue<Animator>();

        /// <summary>
        /// The first pass that gets past the throttle only records the file date and the two
        /// strings as a baseline. Later passes reload when the write time differs, then compare the
        /// strings. An IO error is logged and the comparison skipped until the next second.
        /// </summary>
        private static void VigiarConfig(Player p)
        {
            if (_cfg == null || Time.unscaledTime < _proxConf)
            {
                return;
            }

            _proxConf = Time.unscaledTime + 1f;
            try
            {
                var quando = File.GetLastWriteTimeUtc(_cfg.ConfigFilePath);
                if (_cfgData == default)
                {
                    _cfgData = quando;
                    _ultAcertos = CfgAcertos4.Value;
                    _ultMapa = CfgMapa4.Value;
                    return;
                }

                if (quando == _cfgData)
                {
                    return;
                }

                _cfgData = quando;
                // Reload refreshes every bound entry, so speeds, damage and styles read through
                // .Value change at once.
                _cfg.Reload();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Nao consegui reler a configuracao: " + e.Message);
                return;
            }

            if (CfgAcertos4.Value != _ultAcertos || CfgMapa4.Value != _ultMapa)
            {
                _ultAcertos = CfgAcertos4.Value;
                _ultMapa = CfgMapa4.Value;
                _remontar = true;
                CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Acertos4 recarregado: " + _ultAcertos);
            }
        }

        // o ultimo golpe que esta rodando agora e o giro (desliga no fim do ataque)
        public static bool GiroAtivo;
        /// <summary>
        /// Direction for the avanco last strike, chosen in StartAttack; in auto mode it only
        /// changes when both turn measures pass their limits, otherwise the previous choice stays.
        /// </summary>
        public static bool EspelharAvanco;
        /// <summary>
        /// Reset to zero at the start of each avanco last strike.
        /// </summary>
        public static Vector3 AvancoPendente;

        // nivel do combo do ataque atual
        public static int NivelAtual = -1;

        // acumula o giro do ataque que esta rodando
        public static float AcumAtgeir;
        /// <summary>
        /// Zeroed when the second strike (chain level 1) starts; StartAttack compares its sign with
        /// AcumAtgeir to pick the avanco direction.
        /// </summary>
        public static float AcumGolpe2;

        /// <summary>
        /// A missing animator or controller ends the pass before any swap, though the config check
        /// has already run.
        /// </summary>
        public static void Atualizar(Player p)
        {
            VigiarConfig(p);
            var animator = AnimatorDe(p);
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return;
            }

            // config mudou: fora de um ataque, devolve os controllers originais para remontar
            // The rebuild waits until the player is out of an attack, because swapping the
            // controller mid-swing would change the clips under the running attack. Originals are
            // restored and both caches emptied, so the code below builds again from the game's own
            // controller.
            if (_remontar && !p.InAttack())
            {
                _remontar = false;
                // ToList copies the entries before the dictionary is cleared; an animator that has
                // been destroyed compares equal to null under Unity's overloaded == and is
                // skipped.
                foreach (var v in _originais.ToList())
                {
                    if (v.Key != null)
                    {
                        TrocarMantendo(v.Key, v.Value);
                    }
                }
                _originais.Clear();
                _cache.Clear();
            }

            // Logs the sorted, distinct clip names once, the first time the scythe is held;
            // _listou is never reset.
            if (!_listou && ComFoice(p))
            {
                _listou = true;
                var nomes = animator.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct()
                    .OrderBy(n => n);
                CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Clipes do personagem: " + string.Join(", ", nomes));
            }

            // A swap is wanted with the scythe in hand and either Modo4, or the last-strike swap
            // with proprio or a non-empty ClipeAlvo; ceifada with an empty body clip and Modo4 off
            // gives false, so any earlier override is removed.
            bool remonta = ComFoice(p) && (Modo4 || (CfgTrocarUltimo.Value && (Proprio || !string.IsNullOrEmpty(ClipeAlvo))));
            bool trocado = _originais.ContainsKey(animator);
            if (remonta && !trocado)
            {
                var orig = animator.runtimeAnimatorController;
                // A cached override is reused unchanged, so a style change made after it was built
                // only shows once _remontar empties the cache.
                if (!_cache.TryGetValue(orig, out var ovr))
                {
                    ovr = new AnimatorOverrideController(orig);
                    if (Modo4)
                    {
                        // Modo4 builds, caches, installs and returns here; a later pass that finds
                        // the override in the cache goes through the shared lines at the end
                        // instead.
                        MontarModo4(orig, ovr);
                        _cache[orig] = ovr;
                        _originais[animator] = orig;
                        TrocarMantendo(animator, ovr);
                        return;
                    }

                    // In proprio the replacement is Golpe3.Clipe; otherwise it is a clip of the
                    // same controller named ClipeAlvo, or null if none has that name.
                    AnimationClip alvo = Proprio
                        ? Golpe3.Clipe
                        : orig.animationClips.FirstOrDefault(c => c.name == ClipeAlvo);

                    // troca o clipe do ultimo golpe; no estilo proprio copia os eventos do clipe do machado
                    var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                    ovr.GetOverrides(overrides);
                    int n = 0;
                    // Every entry whose original clip is named as ClipeDoUltimoGolpe is replaced;
                    // with no replacement nothing changes and n stays 0, which the log line shows.
                    for (int i = 0; i < overrides.Count; i++)
                    {
                        if (alvo == null || overrides[i].Key.name != CfgClipeUltimo.Value)
                        {
                            continue;
                        }

                        if (Proprio)
                        {
                            Golpe3.CopiarEventos(overrides[i].Key, alvo);
                        }

                        overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, alvo);
                        n++;
                    }

                    // Even with n at 0 the override is cached and installed, so later passes do
                    // not build it again.
                    ovr.ApplyOverrides(overrides);
                    _cache[orig] = ovr;
                    CeifadoraPlugin.Detalhe($"[CeifadoraObsidiana] Ultimo golpe: {CfgClipeUltimo.Value} -> {(alvo ? alvo.name : "(clipe do giro nao achado)")} ({n} troca).");
                }

                // Also reached on a cache hit; recording the original before the swap is what lets
                // the else branch or _remontar put it back.
                _originais[animator] = orig;
                TrocarMantendo(animator, ovr);
            }
            else if (!remonta && trocado)
            {
                // The settings no longer ask for a swap (for example the weapon was put away), so
                // the stored original goes back and the animator is forgotten.
                TrocarMantendo(animator, _originais[animator]);
                _originais.Remove(animator);
            }
        }

        // Troca os clipes do combo4 pelos do pacote (ou do proprio jogo)
        // e poe o acerto no segundo dado na tabela de acertos.
        private static void MontarModo4(RuntimeAnimatorController orig, AnimatorOverrideController ovr)
        {
            // Each override entry is looked up by its original clip name; entries not in the map
            // keep their clip.
            var mapa = Pares(CfgMapa4.Value);
            var acertos = Pares(CfgAcertos4.Value);
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            ovr.GetOverrides(overrides);
            var trocas = new List<string>();
            for (int i = 0; i < overrides.Count; i++)
            {
                if (!mapa.TryGetValue(overrides[i].Key.name, out var nomeNovo))
                {
                    continue;
                }

                AnimationClip novo;
                // A bundle clip wins over a game clip of the same name.
                if (Golpe3.Bundle.TryGetValue(nomeNovo, out var baixada))
                {
                    // copia do clipe do pacote com os eventos do clipe original
                    novo = UnityEngine.Object.Instantiate(baixada);
                    novo.name = baixada.name;
                    // "Especial_2=0.55" gives a hit at 0.55 s; a missing key or text that fails
                    // invariant parsing, such as "0,55", gives half the clip length, 0.6 s for a
                    // 1.2 s clip.
                    float acerto = acertos.TryGetValue(nomeNovo, out var s) &&
                                   float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                        ? v
                        : novo.length * 0.5f;
                    Golpe3.CopiarEventos(overrides[i].Key, novo, acerto);
                }
                else
                {
                    // Otherwise the name is looked up among the game controller's own clips, so
                    // the map can also point a strike at another game animation.
                    novo = orig.animationClips.FirstOrDefault(c => c.name == nomeNovo);
                }

                // Found nowhere: the entry keeps its clip and the miss goes to the log.
                if (novo == null)
                {
                    trocas.Add($"{overrides[i].Key.name} -> ({nomeNovo} nao achado)");
                    continue;
                }

                overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, novo);
                trocas.Add($"{overrides[i].Key.name} -> {novo.name} {novo.length:0.00}s");
            }

            ovr.ApplyOverrides(overrides);
            CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Combo4: " + string.Join("; ", trocas));
        }

        // Trocar o controller zera os parametros do Animator;
        // guarda os valores antes da troca e devolve depois.
        private static void TrocarMantendo(Animator a, RuntimeAnimatorController novo)
        {
            // Values are keyed by name hash and read before the swap; trigger parameters fall in
            // none of the branches, so they are not carried over.
            var floats = new Dictionary<int, float>();
            var ints = new Dictionary<int, int>();
            var bools = new Dictionary<int, bool>();
            foreach (var param in a.parameters)
            {
                if (param.type == AnimatorControllerParameterType.Float)
                {
                    floats[param.nameHash] = a.GetFloat(param.nameHash);
                }
                else if (param.type == AnimatorControllerParameterType.Int)
                {
                    ints[param.nameHash] = a.GetInteger(param.nameHash);
                }
                else if (param.type == AnimatorControllerParameterType.Bool)
                {
                    bools[param.nameHash] = a.GetBool(param.nameHash);
                }
            }

            a.runtimeAnimatorController = novo;
            // An override controller keeps the parameters of the controller it wraps, so in either
            // direction of the swap the saved hashes exist again.
            foreach (var f in floats)
            {
                a.SetFloat(f.Key, f.Value);
            }

            foreach (var i in ints)
            {
                a.SetInteger(i.Key, i.Value);
            }

            foreach (var b in bools)
            {
                a.SetBool(b.Key, b.Value);
            }
        }

        // peso do clipe do giro no Animator, quando o giro vai no sentido espelhado
        public static float PesoGiro(Animator anim)
        {
            // Zero unless the old spin or the avanco spin is running on a real animator; ceifada
            // and proprio never get a weight.
            if (!GiroAtivo || Ceifada || Proprio || anim == null)
            {
                return 0f;
            }

            // The mirrored direction comes from EspelharAvanco in the avanco style and from
            // GiroNoSentidoContrario otherwise; the normal direction gives 0.
            if (!(Avanco ? EspelharAvanco : CfgEspelhar.Value))
            {
                return 0f;
            }

            // Adds the weights of ClipeAlvo on layer 0 for the current state and, during a
            // transition, the next one; 0.6 plus 0.5 gives 1.1, clamped to 1.
            float w = 0f;
            foreach (var info in anim.GetCurrentAnimatorClipInfo(0))
            {
                if (info.clip != null && info.clip.name == ClipeAlvo)
                {
                    w += info.weight;
                }
            }

            if (anim.IsInTransition(0))
            {
                foreach (var info in anim.GetNextAnimatorClipInfo(0))
                {
                    if (info.clip != null && info.clip.name == ClipeAlvo)
                    {
                        w += info.weight;
                    }
                }
            }

            return Mathf.Clamp01(w);
        }

        /// <summary>
        /// Set once the clip list has been logged.
        /// </summary>
        private static bool _listou;
    }

    /// <summary>
    /// __result false means no attack began, so the postfix leaves everything as it was.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class Patch_StartAttack
    {
        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result || !(__instance is Player p) || p != Player.m_localPlayer || !Golpes.ComFoice(p))
            {
                return;
            }

            // Atingidos is emptied at each new attack by the local player with the scythe.
            UmAcertoPorGolpe.Atingidos.Clear();

            var atq = Golpes.AtaqueAtual(p);
            bool sec = Golpes.Secundario(p);
            // Outside Modo4 the spin is on for the last primary link; in Modo4 the 360-degree hit
            // is handled per level in the DoMeleeAttack patch instead.
            Golpes.GiroAtivo = !sec && Golpes.CfgTrocarUltimo.Value && Golpes.Ultimo(atq) && !Golpes.Modo4;
            Golpes.NivelAtual = Golpes.Nivel(atq);
            Golpes.EspecialAtual = sec;
            // o 2o golpe comeca a medir o quanto o personagem gira
            if (!sec && Golpes.Nivel(atq) == 1)
            {
                Golpes.AcumGolpe2 = 0f;
            }

            if (Golpes.GiroAtivo && Golpes.Avanco)
            {
                // Only the first letters count: "esp" or more mirrors, "norm" or more does not,
                // anything else is auto.
                string s = (Golpes.CfgSentidoAvanco.Value ?? "auto").Trim().ToLowerInvariant();
                if (s.StartsWith("esp"))
                {
                    Golpes.EspelharAvanco = true;
                }
                else if (s.StartsWith("norm"))
                {
                    Golpes.EspelharAvanco = false;
                }
                else if (Mathf.Abs(Golpes.AcumAtgeir) > 90f && Mathf.Abs(Golpes.AcumGolpe2) > 15f)
                {
                    // Auto needs more than 90 in AcumAtgeir and more than 15 in AcumGolpe2; -200
                    // and 40 have different signs, so the spin is mirrored. Below either limit the
                    // previous value stays.
                    Golpes.EspelharAvanco =
                        Mathf.Sign(Golpes.AcumAtgeir) != Mathf.Sign(Golpes.AcumGolpe2);
                }

                Golpes.AvancoPendente = Vector3.zero;
            }

            var anim = Golpes.AnimatorDe(p);
            if (anim != null)
            {
                // Setting the speed here makes the first frames of the strike already run at the
                // Mult value.
                anim.speed = Golpes.Mult(p);
            }
        }
    }

    /// <summary>
    /// Runs after each fixed update of the animation-event component, only for the local player
    /// with the scythe.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    public static class Patch_AnimEventFixed
    {
        [HarmonyPostfix]
        public static void Postfix(CharacterAnimEvent __instance)
        {
            var p = Traverse.Create(__instance).Field("m_character").GetValue<Character>() as Humanoid;
            if (!(p is Player pl) || pl != Player.m_localPlayer || !Golpes.ComFoice(pl))
            {
                return;
            }

            // ataque acabou (ou morte): o giro do ultimo golpe desliga
            if (Golpes.AtaqueAtual(pl) == null)
            {
                // With no current attack the spin ends, so PesoGiro and the DoMeleeAttack patch
                // stop treating later hits as the spin.
                Golpes.GiroAtivo = false;
                return;
            }

            // durante a pausa de acerto a velocidade fica com o jogo
            if (Traverse.Create(__instance).Field("m_pauseTimer").GetValue<float>() > 0f)
            {
                return;
            }

            var anim = Traverse.Create(__instance).Field("m_animator").GetValue<Animator>();
            float mult = Golpes.Mult(pl);
            // Only a speed sitting at 1 is replaced, so a value set by an animation event (already
            // scaled by the Speed patch) or by an earlier tick stays; Mult 1.3 turns 1 into 1.3,
            // and later ticks see 1.3 and leave it.
            if (anim != null && Mathf.Abs(anim.speed - 1f) < 0.001f && mult != 1f)
            {
                anim.speed = mult;
            }
        }
    }

    // a velocidade pedida pelos eventos de animacao leva o multiplicador dos golpes
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    public static class Patch_AnimEventSpeed
    {
        [HarmonyPrefix]
        public static void Prefix(CharacterAnimEvent __instance, ref float __0)
        {
            var p = Traverse.Create(__instance).Field("m_character").GetValue<Character>() as Humanoid;
            // Mult returns 1 for non-players, other players and a failed cast, so only the local
            // player's requested speed changes; an event asking for 0.5 with Mult 1.4 gives 0.7.
            __0 *= Golpes.Mult(p);
        }
    }

    // Giro e golpes do Mixamo: acerto em 360 graus, alcance e dano extra; o postfix devolve os valores.
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    public static class Patch_DoMeleeAttack_Giro
    {
        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out Vector3 __state)
        {
            // The postfix treats a negative x as nothing to restore.
            __state = new Vector3(-1f, -1f, -1f);
            var h = Traverse.Create(__instance).Field("m_character").GetValue<Humanoid>();
            if (!(h is Player p) || p != Player.m_localPlayer || !Golpes.ComFoice(p))
            {
                return;
            }

            if (Golpes.Modo4)
            {
                // In Modo4 the first two strikes stay as the game made them, and the special only
                // changes when Especial3 is on.
                int nivelM = Golpes.Nivel(__instance);
                bool sec = Golpes.Secundario(p);
                if (!sec && nivelM < 2)
                {
                    return;
                }
                if (sec && !Golpes.Especial3)
                {
                    return;
                }

                // Original angle, range and damage ride in __state so the postfix can put them
                // back after this one hit.
                __state = new Vector3(__instance.m_attackAngle, __instance.m_attackRange, __instance.m_damageMultiplier);
                var empurrao = Traverse.Create(__instance).Field("m_forceMultiplier");
                // Only the third strike (level 2) lowers the push, to 0.2 times the original by
                // default; a negative setting is floored to 0, and FieldExists skips the change
                // when the field is absent.
                if (!sec && nivelM == 2 && empurrao.FieldExists())
                {
                    _forca = empurrao.GetValue<float>();
                    empurrao.SetValue(_forca * Mathf.Max(0f, Golpes.CfgEmpurrao3.Value));
                }

                __instance.m_attackAngle = 360f;
                __instance.m_attackRange += Golpes.CfgAlcanceExtraGiro.Value;
                if (!sec)
                {
                    // Primary level 2 uses Dano3oGolpe and any higher level uses Dano4oGolpe; a
                    // multiplier of 1 becomes 2 for the fourth strike by default, and the postfix
                    // restores 1.
                    __instance.m_damageMultiplier *= nivelM == 2 ? Golpes.CfgDano3.Value : Golpes.CfgDano4.Value;
                }
                else if (nivelM == 2)
                {
                    // Only the special's third part (level 2) gets extra damage; the first two
                    // parts only get the 360-degree angle and extra reach.
                    __instance.m_damageMultiplier *= Golpes.CfgDanoEspFinal.Value;
                }

                return;
            }

            if (!Golpes.GiroAtivo)
            {
                return;
            }

            __state = new Vector3(__instance.m_attackAngle, __instance.m_attackRange, __instance.m_damageMultiplier);
            // Same widening as in Modo4: 360 degrees plus AlcanceExtraGiro.
            __instance.m_attackAngle = 360f;
            __instance.m_attackRange += Golpes.CfgAlcanceExtraGiro.Value;
            if (Golpes.Avanco || Golpes.Proprio)
            {
                // Only avanco and proprio add damage; with the 0.1 floor, a setting of 0 or less
                // still leaves 0.1 times the damage.
                __instance.m_damageMultiplier *= Mathf.Max(0.1f, Golpes.CfgDanoAvanco.Value);
            }
        }

        /// <summary>
        /// Original push of the current hit, or -1 when none is saved; one static value, set in the
        /// prefix and cleared in the postfix of the same call.
        /// </summary>
        private static float _forca = -1f;

        [HarmonyPostfix]
        public static void Postfix(Attack __instance, Vector3 __state)
        {
            // A negative x is the prefix's marker for an unchanged attack.
            if (__state.x < 0f)
            {
                return;
            }

            __instance.m_attackAngle = __state.x;
            __instance.m_attackRange = __state.y;
            __instance.m_damageMultiplier = __state.z;
            // Restores the push only when the prefix saved one, then resets the marker so a later
            // hit does not restore an old value.
            if (_forca >= 0f)
            {
                Traverse.Create(__instance).Field("m_forceMultiplier").SetValue(_forca);
                _forca = -1f;
            }
        }
    }
}
