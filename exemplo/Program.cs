// A partida: faz a parte do carregador (cria o plug-in da pasta do programa, com a configuracao em
// BepInEx/config na pasta atual) e a do jogo (prefabs, jogador com a foice, inimigos, um suporte e
// quadros de 1/60 s). Os apertos vem dos argumentos, em ordem, e o que o jogo mostra e impresso.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// Runs the whole sequence in one thread. Each command calls Quadros, which advances the engine
/// frame by frame, and printing happens only inside the Motor.Desenhar handler that Main registers.
/// </summary>
static class Exemplo
{
    /// <summary>
    /// Same string as CeifadoraPlugin.Nome, the name under which the plug-in registers its cloned
    /// prefab, so Mundo.Item finds the scythe by it.
    /// </summary>
    const string Item = "CeifadoraObsidiana";
    const float Dt = 1f / 60f;
    /// <summary>
    /// Incremented before every Motor.Quadro call, so the number Dizer prints is the frame that is
    /// currently being drawn.
    /// </summary>
    static int _quadro;
    /// <summary>
    /// Set by Quadros only for the last frame of a call that asked for a pose. The draw handler
    /// clears it after use.
    /// </summary>
    static bool _pose;
    static Player _jogador;
    static ItemStand _suporte;
    /// <summary>
    /// Last printed value per key. Observar prints a key only when its text differs from the entry
    /// stored here.
    /// </summary>
    static readonly Dictionary<string, string> _visto = new Dictionary<string, string>();

    static void Dizer(string s) => Console.WriteLine($"[quadro {_quadro}] {s}");
    static string F(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

    static int Main(string[] args)
    {
        // "ajuda" anywhere in the arguments wins. The help is printed and the program exits before
        // any plug-in is loaded or frame is run.
        if (args.Contains("ajuda"))
        {
            Console.WriteLine("apertos: golpe | especial | esperar N | andar | parar | virar GRAUS | saltar | guardar | sacar | estilo N | suporte | outro | config Secao.Chave=valor");
            return 0;
        }
        // O carregador: cada plug-in da pasta do programa e criado num GameObject.
        string pasta = AppContext.BaseDirectory;
        // Takes the first type that both derives from BaseUnityPlugin and carries BepInPlugin.
        // First throws if the dll has no such type.
        var tipo = Assembly.LoadFrom(Path.Combine(pasta, "CeifadoraObsidiana.dll")).GetTypes()
            .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        // Creating the component runs the BaseUnityPlugin constructor. That constructor opens
        // ConfigPath/<guid>.cfg and writes it if it is absent.
        new GameObject("BepInEx_Manager").AddComponent(tipo);
        // Builds the same path the plug-in constructor uses, so the printed file is the one
        // Configurar later edits.
        Console.WriteLine("configuracao: " + Path.Combine(Paths.ConfigPath, tipo.GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        // O jogo: prefabs prontos, o jogador com a foice, inimigos em volta e um suporte.
        Mundo.Criar();
        _jogador = Mundo.CriarJogador("Jogador", Vector3.zero, true);
        _jogador.EquipItem(Mundo.Item(Item, 0));
        foreach (var (nome, pos) in new[] { ("inimigo_frente", new Vector3(0f, 0f, 2f)), ("inimigo_atras", new Vector3(0f, 0f, -0.8f)), ("inimigo_lado", new Vector3(2.2f, 0f, 0.6f)) })
        {
            var c = Mundo.CriarInimigo(nome, pos);
            // Each foreach iteration has its own c, so each handler reports the enemy it was
            // attached to.
            c.m_onDamaged += h => Dizer($"acerto: {c.m_name} dano {F(h.m_damage)} empurrao {F(h.m_pushForce)} (vida {F(c.m_health)})");
        }
        _suporte = Mundo.CriarSuporte(new Vector3(3f, 0f, 3f));
        // O que o jogo mostra e lido quando o quadro e desenhado.
        Motor.Desenhar += () =>
        {
            Observar();
            // The flag is cleared before Pose runs, so a pose prints once even if another draw
            // happens before Quadros sets it again.
            if (_pose) { _pose = false; Pose(); }
        };
        // Two frames before any command. _visto is still empty, so the first Observar prints every
        // key as the starting state.
        Quadros(2);

        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Advances i so a command's value is not read again as a command. A missing value
            // gives "0": "esperar" at the end waits no frames, and "estilo" at the end equips
            // variant 0.
            string Arg() => i + 1 < args.Length ? args[++i] : "0";
            switch (a)
            {
                case "golpe": Apertar(false); break;
                case "especial": Apertar(true); break;
                // int.Parse throws on a value that is not an integer, which ends the run with an
                // exception, not with exit code 2.
                case "esperar": Quadros(int.Parse(Arg()), true); break;
                // The direction is fixed from the facing at this moment. A later "virar" turns the
                // player but not m_moveDir.
                case "andar": _jogador.m_moveDir = _jogador.transform.forward * 2f; Quadros(30, true); break;
                case "parar": _jogador.m_moveDir = Vector3.zero; Quadros(30, true); break;
                // Degrees about world up, parsed with the invariant culture (so "22.5", not
                // "22,5"). Multiplying on the left applies the turn in world space on top of the
                // current rotation.
                case "virar": _jogador.transform.rotation = Quaternion.AngleAxis(float.Parse(Arg(), CultureInfo.InvariantCulture), Vector3.up) * _jogador.transform.rotation; Quadros(1); break;
                // Moves the transform 5 m along its facing in a single frame, with no movement in
                // between.
                case "saltar": _jogador.transform.position += _jogador.transform.forward * 5f; Quadros(1, true); break;
                case "guardar": _jogador.HideHandItems(); Quadros(40, true); break;
                case "sacar": _jogador.ShowHandItems(); Quadros(2, true); break;
                case "estilo": _jogador.EquipItem(Mundo.Item(Item, int.Parse(Arg()))); Quadros(2); break;
                case "suporte":
                    var arma = _jogador.GetCurrentWeapon();
                    // The stand is given the name and variant of the item's drop prefab. With no
                    // weapon in hand nothing is sent and the stand keeps what it had.
                    if (arma != null) _suporte.SetVisualItem(arma.m_dropPrefab.name, arma.m_variant);
                    Quadros(2, true); break;
                case "outro":
                    // Outro jogador: o ZDO dele chega pela rede (aqui, o mesmo do jogador local).
                    var outro = Mundo.CriarJogador("Outro", new Vector3(-3f, 0f, 0f), false);
                    // The second player is fed the local player's ZDO, so it reads the same stored
                    // values, including the style, as the local player.
                    outro.GetComponent<ZNetView>().Receber(_jogador.GetComponent<ZNetView>().GetZDO());
                    outro.EquipItem(Mundo.Item(Item, 0));
                    Quadros(2); break;
                case "config": Configurar(Arg()); Quadros(70); break;
                // An unknown command stops the loop with exit code 2. The commands before it have
                // already run.
                default: Console.Error.WriteLine("aperto desconhecido: " + a + " (veja: ajuda)"); return 2;
            }
        }
        return 0;
    }

    /// <summary>O jogador aperta de novo a cada quadro ate o ataque comecar ou encadear (ate 5 s).</summary>
    static void Apertar(bool especial)
    {
        // At most 300 attempts of one 1/60 s frame each, which is 5 s of game time.
        for (int k = 0; k < 300; k++)
        {
            if (_jogador.StartAttack(null, especial))
            {
                Dizer((especial ? "especial" : "golpe") + ": comecou");
                // One frame is run after a successful start so the first frame of the attack is
                // drawn and observed.
                Quadros(1);
                return;
            }
            Quadros(1);
        }
        Dizer((especial ? "especial" : "golpe") + ": nao comecou");
    }

    /// <summary>Salva um valor no arquivo de configuracao, como o usuario faria num editor.</summary>
    static void Configurar(string s)
    {
        // For "Visual.Penas=false": p = 6 and q = 12, giving section "Visual", key "Penas"
        // (Substring(7, 5)) and value "false". Input without '.' or '=' makes Substring throw.
        int p = s.IndexOf('.'), q = s.IndexOf('=');
        string secao = s.Substring(0, p), chave = s.Substring(p + 1, q - p - 1), valor = s.Substring(q + 1);
        // Edits the first .cfg in the folder. It throws if the folder has no .cfg at all.
        string arq = Directory.GetFiles(Paths.ConfigPath, "*.cfg").First();
        string atual = "";
        var linhas = File.ReadAllLines(arq).Select(l =>
        {
            // Section headers update atual as the lines stream by. ToArray forces the lazy Select
            // to run in file order, which this tracking depends on.
            if (l.StartsWith("[")) atual = l.Trim('[', ']');
            // Matches the "Key = value" form that ConfigFile.Save writes, and only inside the
            // named section. Description lines start with '#' and never match.
            return atual == secao && l.StartsWith(chave + " =") ? chave + " = " + valor : l;
        }).ToArray();
        File.WriteAllLines(arq, linhas);
        File.SetLastWriteTimeUtc(arq, DateTime.UtcNow.AddSeconds(1));
        Dizer($"config salva: [{secao}] {chave} = {valor}");
    }

    /// <summary>N quadros; com pose, a do ultimo e impressa.</summary>
    static void Quadros(int n, bool pose = false)
    {
        for (int k = 0; k < n; k++)
        {
            _quadro++;
            // True only when k is the last index. With n = 0 the loop does not run, so no frame is
            // drawn and no pose is printed.
            _pose = pose && k == n - 1;
            Motor.Quadro(Dt);
        }
    }

    /// <summary>
    /// Searches inactive children too. A null instance gives null, which callers turn into "-" or
    /// skip.
    /// </summary>
    static Transform Modelo(GameObject instancia) => instancia?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "foice_modelo");

    /// <summary>Imprime o que mudou desde o quadro anterior.</summary>
    static void Observar()
    {
        var anim = _jogador.GetComponentInChildren<Animator>();
        var info = anim.GetCurrentAnimatorClipInfo(0);
        var vis = _jogador.GetComponent<VisEquipment>();
        var mao = Modelo(vis.m_rightItemInstance);
        var estado = new Dictionary<string, string>
        {
            ["clipe"] = info.Length > 0 ? info[0].clip.name : "-",
            ["velocidade do animator"] = F(anim.speed),
            ["ataque"] = _jogador.InAttack() ? "sim" : "nao",
            ["rastros"] = mao == null ? "-" : string.Join(", ",
                "fio " + (mao.GetComponentInChildren<TrailRenderer>()?.emitting == true ? "ligado" : "desligado"),
                "lamina " + (GameObject.Find("rastro_lamina")?.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0 ? "ligado" : "desligado"),
                "jogo " + (mao.GetComponentsInChildren<MeleeWeaponTrail>().Any(t => t.Emit) ? "ligado" : "desligado")),
            ["estilo na mao"] = Estilo(mao),
            ["estilo nas costas"] = Estilo(Modelo(vis.m_backItemInstance)),
            ["estilo no suporte"] = Estilo(Modelo(_suporte.m_visualItem)),
        };
        // Every other Player in the global character list gets its own key, so a player added
        // later with "outro" appears from its first frame.
        foreach (var o in Character.s_characters.OfType<Player>().Where(p => p != _jogador))
            estado["estilo na mao de " + o.m_name] = Estilo(Modelo(o.GetComponent<VisEquipment>().m_rightItemInstance));
        foreach (var e in estado)
        {
            // A key is skipped only when it was printed before with exactly the same text. New
            // keys always print.
            if (_visto.TryGetValue(e.Key, out var v) && v == e.Value) continue;
            _visto[e.Key] = e.Value;
            Dizer(e.Key + ": " + e.Value);
        }
    }

    /// <summary>
    /// Material name, plus " com penas" when a "penas" child exists. A missing model gives "-".
    /// </summary>
    static string Estilo(Transform modelo) =>
        modelo == null ? "-" : modelo.GetComponent<MeshRenderer>().sharedMaterial?.name + (modelo.Find("penas") != null ? " com penas" : "");

    /// <summary>Onde o jogador esta e onde a foice fica: na mao, nas costas ou no suporte.</summary>
    static void Pose()
    {
        Dizer("posicao: " + _jogador.transform.position + ", velocidade " + F(_jogador.GetVelocity().magnitude));
        var vis = _jogador.GetComponent<VisEquipment>();
        var anim = _jogador.GetComponentInChildren<Animator>();
        var mao = Modelo(vis.m_rightItemInstance);
        if (mao != null)
        {
            float Dist(HumanBodyBones dedo)
            {
                // The offset from the model origin is projected onto the plane normal to the
                // handle's up axis, which drops the part along the handle. With up = (0,1,0) and p
                // = (0.03, 0.5, 0.04), the distance is 0.05 m.
                var p = anim.GetBoneTransform(dedo).position - mao.position;
                return Vector3.ProjectOnPlane(p, mao.up).magnitude;
            }
            Dizer($"na mao: palma direita a {F(Dist(HumanBodyBones.RightMiddleProximal))} m da haste, esquerda a {F(Dist(HumanBodyBones.LeftMiddleProximal))} m; escala {F(mao.lossyScale.y)}");
        }
        var costas = Modelo(vis.m_backItemInstance);
        if (costas != null)
        {
            var peito = anim.GetBoneTransform(HumanBodyBones.UpperChest);
            // Both points are taken into the player's local space before subtracting, so the
            // offset does not change with the way the player faces.
            var rel = _jogador.transform.InverseTransformPoint(costas.position) - _jogador.transform.InverseTransformPoint(peito.position);
            Dizer($"nas costas: {rel} do peito, inclinacao {F(Vector3.Angle(costas.up, _jogador.transform.up))} graus, escala {F(costas.lossyScale.y)}");
        }
        var sup = Modelo(_suporte.m_visualItem);
        if (sup != null)
            Dizer($"no suporte: escala {F(sup.localScale.y)}, rotacao {sup.localRotation}, posicao {sup.localPosition}");
        // The hand model is checked first and the back model second, so the feathers reported are
        // the ones on the visible scythe.
        var penas = (mao ?? costas)?.Find("penas");
        if (penas != null)
            Dizer("penas: centro " + penas.GetComponent<MeshFilter>().sharedMesh.bounds.center + (penas.GetComponent<CeifadoraObsidiana.PenasMoles>().enabled ? ", balancando" : ", paradas"));
    }
}
