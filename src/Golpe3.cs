using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CeifadoraObsidiana
{
    // Golpe 3 proprio: o clipe vem do pacote 'ceifadora_golpes' na pasta da mod; a trilha da arma,
    // opcional, vem de 'modelo/golpe3_trilha.txt'.
    internal static class Golpe3
    {
        public const string Pacote = "ceifadora_golpes";
        public const string NomeClipe = "Ceifadora_Golpe3";
        public static readonly Dictionary<string, AnimationClip> Bundle = new Dictionary<string, AnimationClip>();
        public static AnimationClip Clipe;
        public static ConfigEntry<string> CfgClipe;
        public static ConfigEntry<float> CfgAcerto;
        public static ConfigEntry<bool> CfgDuasMaos;

        public static float Fps = 30f;   // taxa da trilha
        public static float Acerto = 0.85f;  // instante do impacto, em segundos
        public static float Perna = 0.85f;   // valor 'perna' lido da trilha
        private static readonly List<Vector3> _posicoes = new List<Vector3>();
        private static readonly List<Vector3> _hastes = new List<Vector3>();
        private static readonly List<Vector3> _laminas = new List<Vector3>();

        public static bool Nossa => Clipe != null && Clipe.name == NomeClipe;
        public static bool TemTrilha => _posicoes.Count > 1 && Nossa;

        // Escolha do clipe: um nome na config escolhe esse clipe; em 'auto' (ou se nao achar) prefere
        // 'Golpe_Mixamo_360', depois qualquer outro que nao seja o proprio e por fim 'Ceifadora_Golpe3'.
        public static void Init(string pastaPlugin)
        {
            try
            {
                // Searches every subfolder and takes the first file named like the bundle.
                var arq = Directory.GetFiles(pastaPlugin, Pacote, SearchOption.AllDirectories).FirstOrDefault();
                if (arq == null)
                {
                    CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Golpe 3 proprio: pacote 'ceifadora_golpes' nao encontrado (usa o avanco).");
                    return;
                }

                var pacote = AssetBundle.LoadFromFile(arq);
                if (pacote == null) { Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Golpe 3 proprio: nao consegui abrir o pacote."); return; }

                var clipes = pacote.LoadAllAssets<AnimationClip>().Where(c => !c.name.StartsWith("__")).ToArray();   // clipes com '__' no inicio ficam de fora
                // A later clip with the same name replaces the earlier entry.
                foreach (var c in clipes) Bundle[c.name] = c;
                CeifadoraPlugin.Detalhe("[CeifadoraObsidiana] Golpe 3: animacoes no pacote: " + string.Join(", ", clipes.Select(c => c.name + " (" + c.length.ToString("0.00") + "s)")));

                string pedido = (CfgClipe?.Value ?? "auto").Trim();
                if (!string.Equals(pedido, "auto", StringComparison.OrdinalIgnoreCase))
                    Clipe = clipes.FirstOrDefault(c => string.Equals(c.name, pedido, StringComparison.OrdinalIgnoreCase));
                // Also reached when the configured name matches no clip.
                if (Clipe == null)
                    Clipe = clipes.FirstOrDefault(c => c.name == "Golpe_Mixamo_360")
                             ?? clipes.FirstOrDefault(c => c.name != NomeClipe)
                             ?? clipes.FirstOrDefault(c => c.name == NomeClipe);

                var arqLocal = Path.Combine(Path.Combine(pastaPlugin, "modelo"), "golpe3_trilha.txt");
                // Without this file _posicoes stays empty and TemTrilha stays false.
                if (File.Exists(arqLocal)) LerTrilha(arqLocal);

                CeifadoraPlugin.Detalhe($"[CeifadoraObsidiana] Golpe 3 proprio: clipe {(Clipe ? Clipe.name + " " + Clipe.length.ToString("0.00") + "s, humano " + Clipe.humanMotion : "NAO achado")}, trilha {_posicoes.Count} quadros, acerto {Acerto:0.00}s.");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[CeifadoraObsidiana] Golpe 3 proprio: " + e.Message);
            }
        }

        // 'golpe3_trilha.txt': cabecalho '# golpe3 ... <N> fps, acerto <a>, perna <p> ...' + linhas 'px py pz nx ny nz ux uy uz'.
        private static void LerTrilha(string arq)
        {
            var ci = CultureInfo.InvariantCulture;
            foreach (var ln in File.ReadAllLines(arq))
            {
                if (ln.StartsWith("# golpe3"))
                {
                    var t = ln.Split(' ');
                    for (int i = 0; i < t.Length - 1; i++)
                    {
                        // The fps number is the token before 'fps,'. For '30 fps,' Fps becomes 30.
                        if (t[i + 1] == "fps,") float.TryParse(t[i], NumberStyles.Float, ci, out Fps);
                        if (t[i] == "acerto") float.TryParse(t[i + 1].TrimEnd(','), NumberStyles.Float, ci, out Acerto);
                        if (t[i] == "perna") float.TryParse(t[i + 1].TrimEnd(','), NumberStyles.Float, ci, out Perna);
                    }
                }
                else if (!ln.StartsWith("#") && ln.Trim().Length > 0)
                {
                    // A token that is not a number throws, including the empty token from a double
                    // space. The exception ends Init through its catch, and the remaining steps
                    // are skipped.
                    var v = ln.Split(' ').Select(x => float.Parse(x, ci)).ToArray();
                    // Lines with fewer than nine values are dropped, and extra values are ignored.
                    if (v.Length >= 9) { _posicoes.Add(new Vector3(v[0], v[1], v[2])); _hastes.Add(new Vector3(v[3], v[4], v[5])); _laminas.Add(new Vector3(v[6], v[7], v[8])); }
                }
            }
        }

        // Pose da trilha no instante u (0..1): interpola entre quadros vizinhos.
        public static void Amostra(float u, out Vector3 pos, out Vector3 haste, out Vector3 lamina)
        {
            // Needs at least two frames (TemTrilha). With 5 frames and u = 0.6, f = 2.4, i = 2 and
            // w = 0.4. u = 1 gives i = 3 and w = 1, the last frame.
            float f = Mathf.Clamp01(u) * (_posicoes.Count - 1);
            int i = Mathf.Min(_posicoes.Count - 2, Mathf.FloorToInt(f));
            float w = f - i;
            pos = Vector3.Lerp(_posicoes[i], _posicoes[i + 1], w);
            // The two direction vectors are renormalized after blending.
            haste = Vector3.Slerp(_hastes[i], _hastes[i + 1], w).normalized;
            lamina = Vector3.Slerp(_laminas[i], _laminas[i + 1], w).normalized;
        }

        // Copia os eventos do clipe de origem para um clipe de duracao diferente, remapeando os instantes
        // de modo que o primeiro impacto do origem caia no instante de corte do novo.
        public static void CopiarEventos(AnimationClip orig, AnimationClip novo)
        {
            CopiarEventos(orig, novo, -1f);
        }
        // acerto > 0: fica um unico impacto, posto nesse instante, e as trilhas e o fim do ataque se ajustam a ele.
        public static void CopiarEventos(AnimationClip orig, AnimationClip novo, float acerto)
        {
            // A zero length would make the proportional map divide by zero.
            if (!orig || !novo || orig.length <= 0f) return;
            Func<AnimationEvent, bool> ehHit = e => e.functionName == "Hit" || e.functionName == "OnAttackTrigger";
            float impacto = orig.events.Where(ehHit).Select(e => e.time).DefaultIfEmpty(-1f).First();   // primeiro impacto no origem (-1 se nao tem)
            // The strike time is chosen in this order: the acerto argument, then a positive config
            // value, then the trail's Acerto for the own clip. Otherwise it is 55% of the new
            // length.
            float pedido = acerto > 0f ? acerto : (CfgAcerto != null && CfgAcerto.Value > 0f ? CfgAcerto.Value : Nossa ? Acerto : novo.length * 0.55f);
            // Capped at 95% of the new length so some time remains after the strike.
            float corte = Mathf.Min(pedido, novo.length * 0.95f);
            // The hit must lie strictly inside the origin clip, so neither divisor below is zero.
            bool usa = impacto > 0f && impacto < orig.length;
            // With orig 2.0 s, impacto 0.8, novo 3.0 s and corte 1.5, t = 0.4 maps to 0.75. t = 1.4 maps
            // to 1.5 + 0.6 × 1.5 / 1.2 = 2.25.
            Func<float, float> map = t => usa
                ? (t <= impacto ? t * corte / impacto : corte + (t - impacto) * (novo.length - corte) / (orig.length - impacto))   // antes do impacto ate o corte, depois dele no que resta
                : t * novo.length / orig.length;                                                       // sem impacto: escala proporcional
            // Fresh event objects are built, so the edits below do not change the origin clip's
            // events.
            novo.events = orig.events.Where(e => e.functionName != "Speed").Select(e => new AnimationEvent   // eventos 'Speed' nao sao copiados
            {
                time = Mathf.Min(map(e.time), novo.length), functionName = e.functionName,
                stringParameter = e.stringParameter, floatParameter = e.floatParameter, intParameter = e.intParameter,
                objectReferenceParameter = e.objectReferenceParameter, messageOptions = e.messageOptions
            }).ToArray();
            if (acerto > 0f)
            {
                var lista = novo.events.ToList();
                int primeiro = lista.FindIndex(e => ehHit(e));
                if (primeiro >= 0)
                {
                    lista[primeiro].time = corte;
                    lista = lista.Where((e, i) => !ehHit(e) || i == primeiro).ToList();   // so o primeiro impacto fica
                }
                foreach (var e in lista)
                {   // a trilha abre pouco antes do corte e fecha logo depois
                    if (e.functionName == "TrailOn") e.time = Mathf.Max(0f, corte - 0.2f);
                    if (e.functionName == "TrailOff") e.time = Mathf.Min(novo.length, corte + 0.12f);
                }
                // Times were moved above, so the events are sorted again.
                novo.events = lista.OrderBy(e => e.time).ToArray();
                // o fim do ataque nunca antes do corte nem antes de 85% do clipe
                var eventos = novo.events;
                // With corte 1.5 and length 3.0, fim = max(1.55, 2.55) = 2.55.
                float fim = Mathf.Max(corte + 0.05f, novo.length * 0.85f);
                for (int i = 0; i < eventos.Length; i++)
                    if (eventos[i].functionName == "Chain" || eventos[i].functionName == "AttackDone" || eventos[i].functionName == "Stop")
                        eventos[i].time = Mathf.Max(eventos[i].time, fim);
                novo.events = eventos;
            }
            CeifadoraPlugin.Detalhe($"[CeifadoraObsidiana] eventos {orig.name} ({orig.length:0.00}s) -> {novo.name} ({novo.length:0.00}s): " + string.Join(", ", novo.events.Select(e => e.functionName + "@" + e.time.ToString("0.00"))));
        }
    }
}
