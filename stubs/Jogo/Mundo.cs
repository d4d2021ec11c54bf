// Substituto do conteudo do jogo que o plug-in nomeia: os prefabs das armas (Scythe, BattleAxe,
// Atgeir, Greatsword, DualAxes) sob um pai inativo, o jogador com esqueleto humano e o controller
// com os clipes e eventos dos ataques, inimigos e um suporte de armas.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Mundo
{
    static Transform _prefabs;
    static RuntimeAnimatorController _controller;

    /// <summary>Cria os prefabs e o ObjectDB e avisa que os prefabs estao prontos.</summary>
    public static ObjectDB Criar()
    {
        var pai = new GameObject("_prefabs");
        pai.SetActive(false);
        _prefabs = pai.transform;
        _controller = Controller();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_items.Add(Arma("Scythe", 35f, Ataque("scythe", 3, 120f, 3f), null, new Vector3(0.05f, 1.9f, 0.6f), new Vector3(0f, 0.85f, 0.25f), true));
        db.m_items.Add(Arma("BattleAxe", 40f, Ataque("battleaxe", 3, 90f, 2.5f), null, new Vector3(0.06f, 1.3f, 0.35f), new Vector3(0f, 0.55f, 0.1f), false));
        db.m_items.Add(Arma("Atgeir", 30f, Ataque("atgeir", 3, 30f, 3f), Ataque("atgeir_secondary", 1, 360f, 2.5f), new Vector3(0.04f, 2f, 0.1f), new Vector3(0f, 0.9f, 0f), false));
        db.m_items.Add(Arma("Greatsword", 45f, Ataque("greatsword", 3, 90f, 2.8f), null, new Vector3(0.05f, 1.5f, 0.2f), new Vector3(0f, 0.6f, 0f), false));
        db.m_items.Add(Arma("DualAxes", 25f, Ataque("dualaxes", 4, 60f, 2f), null, new Vector3(0.05f, 0.6f, 0.25f), new Vector3(0f, 0.25f, 0.08f), false));
        db.Pronto();
        return db;
    }

    static Attack Ataque(string animacao, int niveis, float angulo, float alcance) => new Attack
    {
        m_attackAnimation = animacao, m_attackChainLevels = niveis, m_attackAngle = angulo, m_attackRange = alcance
    };

    static Mesh Caixa(Vector3 tam, Vector3 centro)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = centro + Vector3.Scale(tam * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        var m = new Mesh { name = "caixa", vertices = v, uv = new Vector2[8], normals = v.Select(p => (p - centro).normalized).ToArray() };
        m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        m.RecalculateBounds();
        return m;
    }

    static GameObject Filho(string nome, Transform pai, Vector3 pos)
    {
        var g = new GameObject(nome);
        g.transform.SetParent(pai, false);
        g.transform.localPosition = pos;
        return g;
    }

    static GameObject Arma(string nome, float dano, Attack primario, Attack secundario, Vector3 tam, Vector3 centro, bool costas)
    {
        var go = Filho(nome, _prefabs, Vector3.zero);
        var item = go.AddComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = go;
        item.m_shared = new ItemDrop.SharedData { m_name = "$item_" + nome.ToLowerInvariant(), m_damage = dano, m_attack = primario, m_secondaryAttack = secundario };
        var mat = new Material(Shader.Find("Standard")) { name = nome.ToLowerInvariant() };
        foreach (var onde in costas ? new[] { "attach", "attach_back" } : new[] { "attach" })
        {
            var attach = Filho(onde, go.transform, Vector3.zero).transform;
            var malha = Filho(nome.ToLowerInvariant() + "_malha", attach, Vector3.zero);
            malha.AddComponent<MeshFilter>().sharedMesh = Caixa(tam, centro);
            malha.AddComponent<MeshRenderer>().sharedMaterial = mat;
            if (onde != "attach") continue;
            var rastro = Filho("trail", attach, Vector3.zero);
            rastro.AddComponent<MeleeWeaponTrail>().Montar(new Material(Shader.Find("Sprites/Default")) { name = "rastro_" + nome.ToLowerInvariant() },
                Filho("base", rastro.transform, centro - Vector3.up * tam.y * 0.3f).transform, Filho("tip", rastro.transform, centro + Vector3.up * tam.y * 0.5f).transform);
        }
        return go;
    }

    static AnimationEvent Ev(string nome, float t, float f = 0f) => new AnimationEvent { functionName = nome, time = t, floatParameter = f };

    /// <summary>Clipe de ataque: Speed no comeco, rastro em volta dos acertos, Chain e Stop no fim.</summary>
    static AnimationClip Clipe(string nome, float comp, float raiz, params float[] acertos)
    {
        var ev = new List<AnimationEvent> { Ev("Speed", 0.02f, 1f), Ev("TrailOn", acertos[0] - 0.15f) };
        ev.AddRange(acertos.Select(a => Ev("Hit", a)));
        ev.Add(Ev("TrailOff", acertos.Last() + 0.12f));
        ev.Add(Ev("Chain", comp * 0.75f));
        ev.Add(Ev("Stop", comp * 0.95f));
        return new AnimationClip { name = nome, length = comp, averageSpeed = new Vector3(0f, 0f, raiz), events = ev.ToArray() };
    }

    static RuntimeAnimatorController Controller()
    {
        var c = new RuntimeAnimatorController { name = "jogador", Repouso = new AnimationClip { name = "Idle", length = 1f, isLooping = true } };
        void Estado(string gatilho, AnimationClip clipe) => c.Estados[gatilho] = clipe;
        Estado("battleaxe0", Clipe("BattleAxe1", 1.2f, 0.4f, 0.5f));
        Estado("battleaxe1", Clipe("BattleAxe2", 1.2f, 0.4f, 0.5f));
        Estado("battleaxe2", Clipe("BattleAxe_Combo3", 1.6f, 1f, 0.8f));
        Estado("atgeir_secondary0", Clipe("Atgeir360Attack", 1.4f, 0f, 0.55f, 0.9f));
        Estado("dualaxes0", Clipe("DualAxes Attack 1", 0.9f, 0.3f, 0.4f));
        Estado("dualaxes1", Clipe("DualAxes Attack 2 2", 0.9f, 0.3f, 0.4f));
        Estado("dualaxes2", Clipe("DualAxes Attack 3 2", 1f, 0.3f, 0.45f));
        Estado("dualaxes3", Clipe("DualAxes Attack 4", 1.1f, 0.5f, 0.5f));
        for (int i = 0; i < 3; i++) Estado("greatsword" + i, Clipe($"Greatsword BaseAttack ({i + 1})", 1.3f, 0.4f, 0.6f));
        foreach (var n in new[] { "scythe", "atgeir" })
            for (int i = 0; i < 3; i++) Estado(n + i, c.Estados["battleaxe" + i]);
        c.Parametros.Add(new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float });
        c.Parametros.Add(new AnimatorControllerParameter { name = "equipped", type = AnimatorControllerParameterType.Int });
        c.Parametros.Add(new AnimatorControllerParameter { name = "blocking", type = AnimatorControllerParameterType.Bool });
        return c;
    }

    static Transform Osso(string nome, Transform pai, float x, float y, float z) => Filho(nome, pai, new Vector3(x, y, z)).transform;

    static void Braco(string lado, float s, Transform peito)
    {
        var ombro = Osso(lado + "Shoulder", peito, 0.05f * s, 0.1f, 0f);
        var braco = Osso(lado + "UpperArm", ombro, 0.13f * s, 0f, 0f);
        var antebraco = Osso(lado + "LowerArm", braco, 0f, -0.22f, 0.12f);
        var mao = Osso(lado + "Hand", antebraco, -0.1f * s, -0.05f, 0.2f);
        Osso(lado + "ThumbProximal", mao, -0.03f * s, 0.02f, 0.03f);
        Osso(lado + "IndexProximal", mao, -0.02f * s, 0f, 0.08f);
        var dedo = Osso(lado + "MiddleProximal", mao, 0f, 0f, 0.08f);
        Osso(lado + "MiddleDistal", Osso(lado + "MiddleIntermediate", dedo, 0f, 0f, 0.03f), 0f, 0f, 0.025f);
    }

    /// <summary>Um jogador; o local vira Player.m_localPlayer, o outro so le o ZDO.</summary>
    public static Player CriarJogador(string nome, Vector3 pos, bool local)
    {
        var go = new GameObject(nome);
        go.transform.position = pos;
        go.AddComponent<ZNetView>().m_dono = local;
        var vis = go.AddComponent<VisEquipment>();
        var visual = Filho("Visual", go.transform, Vector3.zero);
        var quadril = Osso("Hips", visual.transform, 0f, 1f, 0f);
        foreach (var (lado, s) in new[] { ("Left", -1f), ("Right", 1f) })
            Osso(lado + "Foot", Osso(lado + "LowerLeg", Osso(lado + "UpperLeg", quadril, 0.1f * s, -0.05f, 0f), 0f, -0.45f, 0f), 0f, -0.45f, 0f);
        var peito = Osso("UpperChest", Osso("Chest", Osso("Spine", quadril, 0f, 0.1f, 0f), 0f, 0.15f, 0f), 0f, 0.15f, 0f);
        Osso("Head", Osso("Neck", peito, 0f, 0.15f, 0f), 0f, 0.1f, 0f);
        Braco("Left", -1f, peito);
        Braco("Right", 1f, peito);
        vis.m_rightHand = visual.transform.GetComponentsInChildren<Transform>().First(t => t.name == "RightHand");
        vis.m_backTool = peito;
        visual.AddComponent<Animator>().runtimeAnimatorController = _controller;
        var p = go.AddComponent<Player>();
        p.m_name = nome;
        visual.AddComponent<CharacterAnimEvent>();
        if (local) Player.m_localPlayer = p;
        return p;
    }

    public static Character CriarInimigo(string nome, Vector3 pos)
    {
        var go = new GameObject(nome);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var c = go.AddComponent<Character>();
        c.m_name = nome;
        return c;
    }

    public static ItemStand CriarSuporte(Vector3 pos)
    {
        var go = new GameObject("itemstand");
        go.transform.position = pos;
        var s = go.AddComponent<ItemStand>();
        s.m_attachOther = Filho("attach", go.transform, new Vector3(0f, 1.2f, 0f)).transform;
        return s;
    }

    /// <summary>Um item do prefab, na variante dada.</summary>
    public static ItemDrop.ItemData Item(string prefab, int variante)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_variant = variante;
        return item;
    }
}
