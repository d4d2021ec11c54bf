/*
 * Helpers called directly: key=value list parsing, the sweep and third-swing paths, event copying
 * between clips, offset parsing and the arm IK.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CeifadoraObsidiana.Testes
{
    [Collection("jogo")]
    public class Regras
    {
        readonly Partida _p;
        public Regras(Partida p) { _p = p; }

        [Fact]
        public void ParesSeparaPorPontoEVirgulaEDescartaOQueNaoTemUmIgual()
        {
            // Pares is private, so it is reached by reflection. " A = 1" comes back trimmed as A
            // and 1. "ruim" has no '=' and "C=3=4" has two, so both are dropped. A null input
            // gives an empty dictionary.
            var pares = (Dictionary<string, string>)AccessTools.Method(typeof(Golpes), "Pares").Invoke(null, new object[] { " A = 1; B=2;ruim; C=3=4" });
            Assert.Equal(new Dictionary<string, string> { ["A"] = "1", ["B"] = "2" }, pares);
            Assert.Empty((Dictionary<string, string>)AccessTools.Method(typeof(Golpes), "Pares").Invoke(null, new object[] { null }));
        }

        [Fact]
        public void CeifaPassaPelosPontosChave()
        {
            Ceifa.Amostra(0f, out var m0, out var h0);
            Ceifa.Amostra(0.22f, out var m1, out _);
            Ceifa.Amostra(1.5f, out var m6, out var h6);
            Assert.True(m0 == new Vector3(0.25f, -0.15f, 0.15f));
            Assert.True(m1 == new Vector3(0.20f, 0.15f, 0.10f));
            Assert.True(m6 == new Vector3(0.30f, -0.25f, 0.15f));
            Assert.True(h0 == new Vector3(0.55f, 0.35f, -0.75f).normalized);
            Assert.True(h6 == new Vector3(0.75f, -0.30f, 0.40f).normalized);
        }

        static AnimationClip Clipe(float comp, params (string, float)[] ev) => new AnimationClip
        {
            name = "t", length = comp, events = ev.Select(e => new AnimationEvent { functionName = e.Item1, time = e.Item2 }).ToArray()
        };

        [Fact]
        public void CopiarEventosMapeiaOTempoPeloImpactoEDeixaUmSoAcerto()
        {
            // A 2 s clip is mapped into a 3 s clip with impact at 0.9 s. Times before the first
            // Hit at 0.8 scale by 0.9/0.8, so 0.4 becomes 0.45. Later times map 0.8..2 onto
            // 0.9..3, so 1.2 becomes 1.6 and 1.9 becomes 2.825. The Speed event is not in the
            // result.
            var orig = Clipe(2f, ("Speed", 0.1f), ("TrailOn", 0.4f), ("Hit", 0.8f), ("Hit", 1.2f), ("Stop", 1.9f));
            var novo = Clipe(3f);
            Golpe3.CopiarEventos(orig, novo);   // o clipe proprio: o impacto vai para o acerto da trilha (0.9 s)
            Assert.Equal(new[] { ("TrailOn", 0.45f), ("Hit", 0.9f), ("Hit", 1.6f), ("Stop", 2.825f) },
                novo.events.Select(e => (e.functionName, (float)System.Math.Round(e.time, 3))));

            // With the impact given as 1.5 s, one Hit is left and placed there, and Stop stays at
            // or after 2.55 s. A single Hit also shows that the first call's events were replaced,
            // not added to.
            Golpe3.CopiarEventos(orig, novo, 1.5f);
            Assert.Equal(new[] { ("TrailOn", 1.3f), ("Hit", 1.5f) },
                novo.events.Select(e => (e.functionName, (float)System.Math.Round(e.time, 3))).Take(2));
            Assert.Single(novo.events, e => e.functionName == "Hit");
            Assert.True(novo.events.Single(e => e.functionName == "Stop").time >= 2.55f);
        }

        [Fact]
        public void TrilhaDoGolpe3LidaDoCabecalhoEAmostradaNasPontas()
        {
            Assert.Equal((0.9f, 0.8f), (Golpe3.Acerto, Golpe3.Perna));
            Assert.True(Golpe3.TemTrilha);
            Golpe3.Amostra(0f, out var g0, out _, out _);
            Golpe3.Amostra(1f, out var g1, out var h1, out _);
            Assert.True(g0 == new Vector3(-0.280f, 0.250f, 0.127f));
            Assert.True(g1 == new Vector3(0.280f, -0.050f, 0.127f));
            Assert.Equal(1f, h1.magnitude, 3);
        }

        [Fact]
        public void AjusteEmCentimetrosEGrausComPartesFaltandoOuRuins()
        {
            var cfg = new ConfigFile(System.IO.Path.Combine(_p.Pasta, "ajuste.cfg"), false);
            var e = cfg.Bind("t", "v", "2,x", "");
            // "2,x" is read in centimeters: 2 becomes 0.02, while the bad "x" and the missing
            // third part become 0. Graus keeps the degrees as written, and a null entry gives
            // zero.
            Assert.Equal(new Vector3(0.02f, 0f, 0f), AjusteFoice.Ajuste(e));
            e.Value = "10,0,25";
            Assert.Equal(new Vector3(10f, 0f, 25f), AjusteFoice.Graus(e));
            Assert.Equal(Vector3.zero, AjusteFoice.Ajuste(null));
        }

        [Fact]
        public void IKBracoLevaAPalmaAoAlvoOuParaNaDirecaoDele()
        {
            var ombro = new GameObject("o").transform;
            var cotovelo = new GameObject("c").transform; cotovelo.SetParent(ombro, false); cotovelo.localPosition = new Vector3(0f, -0.3f, 0f);
            var pulso = new GameObject("p").transform; pulso.SetParent(cotovelo, false); pulso.localPosition = new Vector3(0f, -0.25f, 0.05f);
            var alvo = new Vector3(0.2f, -0.2f, 0.25f);
            // The upper arm is 0.3 and the forearm about 0.255, for a reach near 0.555. The target
            // lies about 0.378 from the shoulder at the origin, within reach, so the wrist must
            // land within 1 mm of it.
            AjusteFoice.IKBraco(ombro, cotovelo, pulso, alvo, pulso.position, 1f);
            Assert.True(Vector3.Distance(pulso.position, alvo) < 1e-3f);

            var longe = new Vector3(0f, 0f, 3f);
            // The target 3 m away is out of reach, so the arm must point at it within 1 degree and
            // stay nearly straight, with the wrist 0.55 to 0.555 from the shoulder.
            AjusteFoice.IKBraco(ombro, cotovelo, pulso, longe, pulso.position, 1f);
            Assert.True(Vector3.Angle(pulso.position - ombro.position, longe) < 1f);
            Assert.InRange(pulso.position.magnitude, 0.55f, 0.555f);
        }
    }
}
