/*
 * Swing tests that drive a live match from the shared Partida fixture frame by frame. Each test
 * resets the match, changes static config entries, attacks, and checks animator speed, clips,
 * blade direction, damage and trails. Changed entries are put back and the match reset in a
 * finally block, so a failing assert does not carry settings into the next test.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CeifadoraObsidiana.Testes
{
    [Collection("jogo")]
    public class GolpesTestes
    {
        readonly Partida _p;
        public GolpesTestes(Partida p) { _p = p; }

        /// <summary>
        /// Steps one frame at a time until the condition holds, and gives up silently after 300
        /// frames, so a timeout is caught only by the assert that follows.
        /// </summary>
        void Ate(System.Func<bool> c) { for (int i = 0; i < 300 && !c(); i++) Partida.Quadros(1); }

        [Fact]
        public void VelocidadeNoComecoNoEventoSpeedEDepoisDaPausa()
        {
            _p.Reiniciar();
            Golpes.CfgVelNormal.Value = 1.5f;
            try
            {
                _p.Atacar();
                Assert.Equal(1.5f, _p.Anim.speed, 3);
                Partida.Quadros(1);   // o evento Speed(1) do clipe
                Assert.Equal(1.5f, _p.Anim.speed, 3);
                // The first damage to the front target marks the hit, and speed must be back to
                // 1.5 once the pause after it is over.
                Ate(() => _p.Frente.m_health < 100f);
                Partida.Quadros(6);   // a pausa do acerto acabou
                Assert.Equal(1.5f, _p.Anim.speed, 3);

                _p.Reiniciar();
                _p.Atacar(true);   // o especial fica com a velocidade do jogo
                Partida.Quadros(2);
                Assert.Equal(1f, _p.Anim.speed, 3);

                _p.Reiniciar();
                _p.Jogador.EquipItem(Mundo.Item("BattleAxe", 0));   // outra arma
                _p.Atacar();
                Partida.Quadros(2);
                Assert.Equal(1f, _p.Anim.speed, 3);
            }
            finally { Golpes.CfgVelNormal.Value = 1f; _p.Reiniciar(); }
        }

        [Fact]
        public void UltimoGolpeProprioTocaOClipeDoPacoteAcertaEmVoltaEDevolveOsValores()
        {
            _p.Reiniciar();
            Golpes.CfgVelGolpe3.Value = 0.8f;
            Golpes.CfgEscalaAvancoGolpe3.Value = 0f;
            try
            {
                _p.Atacar(); _p.Atacar(); _p.Atacar();
                var pos = _p.Jogador.transform.position;
                // Targets 1.5 m in front and behind let one swing prove it strikes all around.
                _p.Frente.transform.position = pos + Vector3.forward * 1.5f;
                _p.Atras.transform.position = pos - Vector3.forward * 1.5f;
                _p.Frente.m_health = _p.Atras.m_health = 100f;
                Partida.Quadros(1);
                Assert.Equal("Ceifadora_Golpe3", _p.Clipe);
                Assert.Equal(0.8f, _p.Anim.speed, 3);
                var eventos = _p.Anim.GetCurrentAnimatorClipInfo(0)[0].clip.events;
                Assert.Equal(new[] { 0.9f }, eventos.Where(e => e.functionName == "Hit").Select(e => e.time));

                // a lamina segue a trilha do golpe 3
                Partida.Quadros(30);
                float angulo = Partida.NoDesenho(() =>
                {
                    Golpe3.Amostra(_p.Anim.GetCurrentAnimatorStateInfo(0).normalizedTime, out _, out var haste, out _);
                    return Vector3.Angle(_p.Mao.up, _p.Jogador.transform.rotation * haste);
                });
                Assert.True(angulo < 2f, "angulo " + angulo);

                Ate(() => _p.Atras.m_health < 100f);
                // Each target must end at 100 - 40 × 1.6 = 36, so the last swing scales damage by
                // 1.6 and reaches front and back alike.
                Assert.Equal(100f - 40f * 1.6f, _p.Atras.m_health, 3);
                Assert.Equal(100f - 40f * 1.6f, _p.Frente.m_health, 3);
                var atq = Golpes.AtaqueAtual(_p.Jogador);
                // Right after the hit, the attack already reads angle 90, range 2.5 and damage
                // multiplier 1.
                Assert.Equal((90f, 2.5f, 1f), (atq.m_attackAngle, atq.m_attackRange, atq.m_damageMultiplier));
                Ate(() => !_p.Jogador.InAttack());
                Assert.InRange(_p.Jogador.transform.position.z - pos.z, -0.05f, 0.05f);   // AvancoGolpe3Proprio = 0: sem avanco
            }
            finally { Golpes.CfgVelGolpe3.Value = 1f; Golpes.CfgEscalaAvancoGolpe3.Value = 1f; _p.Reiniciar(); }
        }

        [Fact]
        public void CeifadaGuiaALaminaPeloTrilhoDaCeifa()
        {
            _p.Reiniciar();
            Golpes.CfgEstilo.Value = "ceifada";
            try
            {
                Partida.Quadros(2);   // fora do ataque, o controller do jogo volta (a ceifada usa o clipe do machado)
                _p.Atacar(); _p.Atacar(); _p.Atacar();
                Partida.Quadros(40);
                Assert.Equal("BattleAxe_Combo3", _p.Clipe);
                float angulo = Partida.NoDesenho(() =>
                {
                    Ceifa.Amostra(_p.Anim.GetCurrentAnimatorStateInfo(0).normalizedTime, out _, out var corda);
                    // The sweep chord is turned into world space with the player's
                    // TransformDirection. The hand's up axis must follow it within 2 degrees.
                    return Vector3.Angle(_p.Mao.up, _p.Jogador.transform.TransformDirection(corda));
                });
                Assert.True(angulo < 2f, "angulo " + angulo);
            }
            finally { Golpes.CfgEstilo.Value = "proprio"; _p.Reiniciar(); }
        }

        [Fact]
        public void UmAcertoPorGolpeNoGiroDeDoisAcertos()
        {
            try
            {
                // Each pair gives the switch and the front target's expected health. 60 is one hit
                // of 40 and 20 is two, so with the switch on the spin may damage only once.
                foreach (var (ligado, vida) in new[] { (true, 60f), (false, 20f) })
                {
                    _p.Reiniciar();
                    UmAcertoPorGolpe.CfgLigado.Value = ligado;
                    _p.Frente.transform.position = new Vector3(0f, 0f, 1.5f);
                    _p.Atacar(true);
                    Partida.Quadros(1);
                    Assert.Equal("Atgeir360Attack", _p.Clipe);
                    for (int i = 0; i < 300 && _p.Jogador.InAttack(); i++) Partida.Quadros(1);
                    Assert.Equal(vida, _p.Frente.m_health, 3);
                }
            }
            finally { UmAcertoPorGolpe.CfgLigado.Value = true; _p.Reiniciar(); }
        }

        /// <summary>
        /// Only lines starting with the key followed by " =" are rewritten, so a longer key that
        /// starts the same way is untouched, and a key absent from the file leaves it unchanged.
        /// The write time is then pushed two seconds ahead, so it is later than any time the file
        /// had before.
        /// </summary>
        static void Salvar(string arq, string chave, string valor)
        {
            File.WriteAllLines(arq, File.ReadAllLines(arq).Select(l => l.StartsWith(chave + " =") ? chave + " = " + valor : l));
            File.SetLastWriteTimeUtc(arq, System.DateTime.UtcNow.AddSeconds(2));
        }

        [Fact]
        public void ConfiguracaoSalvaValeNaHoraEAcertos4RemontaForaDoAtaque()
        {
            _p.Reiniciar();
            string acertos = Golpes.CfgAcertos4.Value;
            try
            {
                Salvar(_p.Cfg, "VelocidadeGolpes", "1.25");
                Partida.Quadros(70);
                Assert.Equal(1.25f, Golpes.CfgVelNormal.Value);

                var antes = _p.Anim.runtimeAnimatorController;
                Salvar(_p.Cfg, "Acertos4", "Golpe_Mixamo_360=1.0");
                _p.Atacar(true);
                // After 62 frames of the special, the entry already holds the new text but the
                // animator controller is still the same object. The controller is replaced only
                // once the attack ends and two more frames pass.
                Partida.Quadros(62);
                Assert.Equal("Golpe_Mixamo_360=1.0", Golpes.CfgAcertos4.Value);
                Assert.True(_p.Jogador.InAttack());
                Assert.Same(antes, _p.Anim.runtimeAnimatorController);
                Ate(() => !_p.Jogador.InAttack());
                Partida.Quadros(2);
                Assert.NotSame(antes, _p.Anim.runtimeAnimatorController);
            }
            finally { Golpes.CfgVelNormal.Value = 1f; Golpes.CfgAcertos4.Value = acertos; _p.Reiniciar(); }
        }

        [Fact]
        public void RastrosCorremNoGolpeEParamDepois()
        {
            _p.Reiniciar();
            var mao = _p.Mao;
            var fio = mao.GetComponentInChildren<TrailRenderer>();
            // The ribbon mesh is private, so it is read from the _malha field through Harmony's
            // Traverse.
            var fita = Traverse.Create(mao.GetComponent<RastroLamina>()).Field("_malha").GetValue<Mesh>();
            var jogo = mao.GetComponentsInChildren<MeleeWeaponTrail>().Single();
            // The TrailRenderer, the ribbon mesh and the single MeleeWeaponTrail must all be idle
            // before the attack and active 25 frames in. One frame after the attack ends they must
            // be idle again, with the mesh back to zero vertices.
            Assert.False(fio.emitting);
            _p.Atacar();
            Partida.Quadros(25);
            Assert.True(fio.emitting);
            Assert.True(fita.vertexCount > 4);
            Assert.True(jogo.Emit);
            Assert.NotEmpty(jogo.m_pontos);
            Ate(() => !_p.Jogador.InAttack());
            Partida.Quadros(1);
            Assert.False(fio.emitting);
            Assert.Equal(0, fita.vertexCount);
            Assert.False(jogo.Emit);
        }
    }
}
