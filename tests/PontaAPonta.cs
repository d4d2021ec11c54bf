/*
 * Each Partida.Exemplo call takes config text plus commands and returns the printed output, which
 * is searched for clip names, damage lines and positions.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CeifadoraObsidiana.Testes
{
    /// <summary>A partida (exemplo/) rodada como o usuario a roda: cada configuracao num processo novo.</summary>
    public class PontaAPonta
    {
        /// <summary>
        /// Turns the four-hit combo off and ends on the last-hit style key with no value, so each
        /// test appends a style name and a newline.
        /// </summary>
        const string SemCombo = "[Combo4]\nAtivar = false\n\n[Golpes]\nEstiloDoUltimoGolpe4 = ";
        static readonly string[] TresGolpes = { "golpe", "golpe", "golpe", "esperar", "120" };

        /// <summary>
        /// Takes z from the last "posicao: (x, y, z)" line, parsed with the invariant culture so
        /// the dot decimal works on any locale. If the output has no such line, Last throws.
        /// </summary>
        static float UltimoZ(string saida) => float.Parse(Regex.Matches(saida, @"posicao: \([-\d.]+, [-\d.]+, ([-\d.]+)\)").Last().Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void UltimoGolpeGiroAvancoECeifada()
        {
            string giro = Partida.Exemplo(SemCombo + "giro\n", TresGolpes);
            Assert.Contains("clipe: Atgeir360Attack", giro);
            Assert.DoesNotContain("clipe: BattleAxe_Combo3", giro);
            Assert.Contains("acerto: inimigo_atras dano 40.00", giro);

            string avanco = Partida.Exemplo(SemCombo + "avanco\n", TresGolpes);
            Assert.Contains("clipe: Atgeir360Attack", avanco);
            // The advance variant hits for 64, which is 1.6 times the 40 of the plain spin and the
            // sweep.
            Assert.Contains("acerto: inimigo_atras dano 64.00", avanco);
            Assert.InRange(UltimoZ(avanco) - UltimoZ(giro), 2.3f, 2.7f);   // DistanciaAvanco 2.5

            string ceifada = Partida.Exemplo(SemCombo + "ceifada\n", TresGolpes);
            Assert.Contains("clipe: BattleAxe_Combo3", ceifada);
            Assert.Contains("velocidade do animator: 1.15", ceifada);
            Assert.Contains("acerto: inimigo_atras dano 40.00", ceifada);
        }

        [Fact]
        public void ComboDe4EEspecialEm3Partes()
        {
            string combo = Partida.Exemplo("", "golpe", "golpe", "golpe", "golpe", "esperar", "100", "especial", "esperar", "100");
            Assert.Contains("clipe: Golpe_Mixamo_360", combo);
            Assert.Contains("dano 52.00 empurrao 4.00", combo);   // 40 x Dano3oGolpe, empurrao x Empurrao3oGolpe
            Assert.Contains("clipe: Golpe_Mixamo_4", combo);
            Assert.Contains("dano 80.00 empurrao 20.00", combo);   // 40 x Dano4oGolpe
            Assert.Contains("clipe: Atgeir360Attack", combo);       // especial: o giro da atgeir, como o jogo faz

            // Three special presses walk through the three parts, and the last part deals 60.
            string especial = Partida.Exemplo("[Combo4]\nEspecialEm3Partes = true\n", "especial", "especial", "especial", "esperar", "100");
            foreach (var c in new[] { "Especial_1", "Especial_2", "Especial_3" }) Assert.Contains("clipe: " + c, especial);
            Assert.Contains("dano 60.00", especial);   // 40 x DanoUltimaParteEspecial
        }
    }
}
