/*
 * Shared test fixture for the "jogo" collection: the constructor builds the whole scene once and
 * every test in that collection reuses it. It points the BepInEx config path at a fresh temporary
 * folder, writes the plugin's .cfg there, and only then adds the plugin component and creates the
 * world, the player with the item at variant 0, two enemies and a stand. Tests drive time only
 * through Quadros, which advances the engine in fixed 1/60 s steps. Reiniciar puts the shared
 * scene back to its starting state between tests. Exemplo runs the separate example program as a
 * child process and returns its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using CeifadoraObsidiana;
using UnityEngine;
using Xunit;

namespace CeifadoraObsidiana.Testes
{
    /// <summary>
    /// O plug-in comeca uma vez por processo, como o carregador o cria, com o combo de 4 desligado e o
    /// clipe proprio do golpe 3; o jogo cria os prefabs, o jogador com a foice, dois inimigos e um suporte.
    /// </summary>
    public sealed class Partida
    {
        public const string Item = "CeifadoraObsidiana";
        /// <summary>
        /// A new GUID per instance gives each run its own config folder, so runs never read each
        /// other's files.
        /// </summary>
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "ceifadora_testes_" + Guid.NewGuid().ToString("N"));
        public readonly string Cfg;
        public readonly Player Jogador;
        public readonly Character Frente, Atras;
        public readonly ItemStand Suporte;

        public Partida()
        {
            // The path and the .cfg file are prepared before the plugin component is created
            // below, so the file is already there when the plugin starts.
            Paths.ConfigPath = Path.Combine(Pasta, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Cfg = Path.Combine(Paths.ConfigPath, CeifadoraPlugin.Guid + ".cfg");
            File.WriteAllText(Cfg, "[Combo4]\nAtivar = false\n\n[Golpe3]\nClipe = Ceifadora_Golpe3\n");
            new GameObject("BepInEx_Manager").AddComponent<CeifadoraPlugin>();
            Mundo.Criar();
            Jogador = Mundo.CriarJogador("Jogador", Vector3.zero, true);
            Jogador.EquipItem(Mundo.Item(Item, 0));
            Frente = Mundo.CriarInimigo("frente", new Vector3(0f, 0f, 2f));
            Atras = Mundo.CriarInimigo("atras", new Vector3(0f, 0f, -1f));
            Suporte = Mundo.CriarSuporte(new Vector3(10f, 0f, 10f));
            // Two frames let the objects created above run their first updates before any test
            // inspects them.
            Quadros(2);
        }

        public static void Quadros(int n)
        {
            // Each step is a fixed 1/60 s, so Quadros(60) is one second of game time, independent
            // of real time.
            for (int i = 0; i < n; i++) Motor.Quadro(1f / 60f);
        }

        /// <summary>Um quadro; f le o que o jogo mostra, quando o quadro e desenhado.</summary>
        public static T NoDesenho<T>(Func<T> f)
        {
            T r = default;
            // The handler stays subscribed for exactly one frame, so f runs once, during that
            // frame's draw; if nothing is drawn, the default of T is returned.
            Action ler = () => r = f();
            Motor.Desenhar += ler;
            Quadros(1);
            Motor.Desenhar -= ler;
            return r;
        }

        public Animator Anim => Jogador.GetComponentInChildren<Animator>();
        /// <summary>
        /// This throws when layer 0 has no current clip, because element 0 of an empty array is
        /// read.
        /// </summary>
        public string Clipe => Anim.GetCurrentAnimatorClipInfo(0)[0].clip.name;
        public Transform Mao => Modelo(Jogador.GetComponent<VisEquipment>().m_rightItemInstance);
        public Transform Costas => Modelo(Jogador.GetComponent<VisEquipment>().m_backItemInstance);
        public Transform Osso(HumanBodyBones o) => Anim.GetBoneTransform(o);

        /// <summary>
        /// The search includes inactive children and returns null when g is null or has no child
        /// with that name.
        /// </summary>
        public static Transform Modelo(GameObject g) =>
            g?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "foice_modelo");

        /// <summary>Volta ao comeco: fora de ataque, no lugar, com a foice do estilo 0 na mao.</summary>
        public void Reiniciar()
        {
            // This waits at most 600 frames (10 s) for the attack to end, then continues even if
            // it has not ended.
            for (int i = 0; i < 600 && Jogador.InAttack(); i++) Quadros(1);
            // A null weapon makes the left side null, which differs from Item, so the item is
            // equipped again; a different item or variant is replaced the same way.
            if (Jogador.GetCurrentWeapon()?.m_dropPrefab.name != Item || Jogador.GetCurrentWeapon().m_variant != 0)
                Jogador.EquipItem(Mundo.Item(Item, 0));
            Jogador.m_moveDir = Vector3.zero;
            Jogador.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Frente.transform.position = new Vector3(0f, 0f, 2f);
            Atras.transform.position = new Vector3(0f, 0f, -1f);
            Frente.m_health = Atras.m_health = 100f;
            // Thirty frames (0.5 s) let the new positions and equipment settle before the test
            // continues.
            Quadros(30);
        }

        /// <summary>Aperta ate o ataque comecar ou encadear.</summary>
        public void Atacar(bool especial = false)
        {
            // This retries for up to 300 frames (5 s), because StartAttack refuses while the
            // previous swing cannot yet chain.
            for (int i = 0; i < 300; i++)
            {
                if (Jogador.StartAttack(null, especial)) return;
                Quadros(1);
            }
            throw new Exception("o ataque nao comecou");
        }

        /// <summary>Roda a partida (exemplo/) como o usuario, com a configuracao dada, e devolve o que ela imprime.</summary>
        public static string Exemplo(string config, params string[] apertos)
        {
            var pasta = Path.Combine(Path.GetTempPath(), "ceifadora_exemplo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(pasta, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(pasta, "BepInEx", "config", CeifadoraPlugin.Guid + ".cfg"), config);
            // Swapping the tests folder for exemplo in the output path, for example
            // .../tests/bin/Debug/ becomes .../exemplo/bin/Debug/, assumes both projects build to
            // parallel folders.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar,
                Path.DirectorySeparatorChar + "exemplo" + Path.DirectorySeparatorChar), "exemplo.dll");
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = pasta, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(dll);
            foreach (var a in apertos) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            string saida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // On a nonzero exit code the assertion message is the captured output, so the child's
            // error appears in the test failure.
            Assert.True(p.ExitCode == 0, saida);
            return saida;
        }
    }

    [CollectionDefinition("jogo")]
    public class ColecaoJogo : ICollectionFixture<Partida> { }
}
