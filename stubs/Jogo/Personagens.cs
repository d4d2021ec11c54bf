// Substituto das classes do jogo: personagens (Character, Humanoid, Player), ataque corpo a corpo,
// eventos de animacao e a rede (ZNetView/ZDO), com os nomes que o plug-in usa. Os metodos que o
// plug-in remenda ficam sem inlining para o Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Hash estavel entre execucoes (o GetHashCode do .NET muda a cada processo).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

/// <summary>
/// This ZDO keeps only int values keyed by hash and is never synced. The game's ZDO also stores
/// floats, strings, vectors and other types and shares them over the network.
/// </summary>
public class ZDO
{
    readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    public int GetInt(int hash, int padrao = 0) => _ints.TryGetValue(hash, out var v) ? v : padrao;
    public void Set(int hash, int valor) => _ints[hash] = valor;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>false = a copia de outro jogador, que so le o ZDO.</summary>
    public bool m_dono = true;
    [NonSerialized] ZDO m_zdo;
    void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Ownership here is just the m_dono flag set when the object is built. The game's ZNetView
    /// asks its ZDO whether this session owns the object.
    /// </summary>
    public bool IsOwner() => m_dono;
    public ZDO GetZDO() => m_zdo;
    /// <summary>Poe no ZDO o que viria da rede, numa copia de outro jogador.</summary>
    public void Receber(ZDO zdo) => m_zdo = zdo;
}

public class HitData
{
    public float m_damage;
    public float m_pushForce;
    public Vector3 m_dir;
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected Animator m_animator;
    public Action<HitData> m_onDamaged;
    /// <summary>Direcao de andar pedida (metros por segundo no mundo).</summary>
    public Vector3 m_moveDir;
    Vector3 m_rootMotion, m_empurrao, m_velocidade;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        s_characters.Add(this);
    }

    void OnDestroy() => s_characters.Remove(this);

    public virtual bool InAttack() => false;
    public Vector3 GetVelocity() => m_velocidade;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRootMotion(Vector3 vel) => m_rootMotion += vel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        m_empurrao += hit.m_dir * hit.m_pushForce * 0.1f;
        m_onDamaged?.Invoke(hit);
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        GetComponentInChildren<CharacterAnimEvent>()?.CustomFixedUpdate(dt);
        var passo = m_rootMotion + (m_moveDir + m_empurrao) * dt;
        m_rootMotion = Vector3.zero;
        m_empurrao *= Mathf.Exp(-6f * dt);
        if (m_moveDir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(new Vector3(m_moveDir.x, 0f, m_moveDir.z));
        transform.position += passo;
        m_velocidade = passo / dt;
    }
}

public class Humanoid : Character
{
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_hiddenRightItem;
    [NonSerialized] protected Attack m_currentAttack;
    [NonSerialized] protected bool m_currentAttackIsSecondary;
    protected VisEquipment m_visEquipment;
    bool m_podeEncadear;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    public void EquipItem(ItemDrop.ItemData item) { m_rightItem = item; m_hiddenRightItem = null; SetupVisEquipment(m_visEquipment, false); }
    public void HideHandItems()
    {
        if (m_rightItem == null) return;
        m_hiddenRightItem = m_rightItem; m_rightItem = null; PararAtaque();
        SetupVisEquipment(m_visEquipment, false);
    }
    public void ShowHandItems()
    {
        if (m_hiddenRightItem == null) return;
        m_rightItem = m_hiddenRightItem; m_hiddenRightItem = null;
        SetupVisEquipment(m_visEquipment, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetRightItem(m_rightItem?.m_dropPrefab?.name ?? "", m_rightItem?.m_variant ?? 0);
        visEq.SetBackItem(m_hiddenRightItem?.m_dropPrefab?.name ?? "", m_hiddenRightItem?.m_variant ?? 0);
    }

    /// <summary>
    /// Comeca o ataque da arma na mao, ou encadeia o proximo nivel depois do evento Chain do
    /// mesmo tipo de ataque. Devolve false quando nao ha o que comecar.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var arma = GetCurrentWeapon();
        var modelo = secondaryAttack ? arma?.m_shared.m_secondaryAttack : arma?.m_shared.m_attack;
        if (modelo == null || string.IsNullOrEmpty(modelo.m_attackAnimation)) return false;
        int nivel = 0;
        if (m_currentAttack != null)
        {
            if (!m_podeEncadear || m_currentAttackIsSecondary != secondaryAttack
                || m_currentAttack.Nivel + 1 >= m_currentAttack.m_attackChainLevels) return false;
            nivel = m_currentAttack.Nivel + 1;
        }
        m_podeEncadear = false;
        m_currentAttack = modelo.Clone();
        m_currentAttackIsSecondary = secondaryAttack;
        m_currentAttack.Start(this, m_animator, arma, nivel);
        return true;
    }

    internal void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();
    internal void Encadear() => m_podeEncadear = m_currentAttack != null;
    internal void PararAtaque()
    {
        m_currentAttack = null; m_podeEncadear = false;
        if (m_animator != null) m_animator.speed = 1f;
    }

    protected virtual void Update()
    {
        // o clipe do ataque acabou sem o evento Stop
        if (m_currentAttack != null && m_animator != null && m_animator.GetCurrentAnimatorStateInfo(0).IsName("Idle")) PararAtaque();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update() => base.Update();
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels = 1;
    public float m_attackAngle = 90f;
    public float m_attackRange = 2f;
    public float m_attackForce = 20f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_hitPause = 0.05f;
    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon;
    [NonSerialized] int m_currentAttackCainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    internal int Nivel => m_currentAttackCainLevel;

    internal void Start(Humanoid dono, Animator anim, ItemDrop.ItemData arma, int nivel)
    {
        m_character = dono; m_weapon = arma; m_currentAttackCainLevel = nivel;
        if (anim == null) return;
        anim.speed = 1f;
        anim.SetTrigger(m_attackAnimation + nivel);
    }

    internal void OnAttackTrigger() => DoMeleeAttack();

    /// <summary>
    /// Acerta, uma vez por chamada, cada outro personagem ao alcance e dentro de metade do angulo
    /// em volta da frente do atacante.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        var origem = m_character.transform.position;
        var frente = m_character.transform.forward;
        bool acertou = false;
        foreach (var c in Character.s_characters.ToList())
        {
            if (c == m_character || c == null) continue;
            var d = Vector3.ProjectOnPlane(c.transform.position - origem, Vector3.up);
            if (d.magnitude > m_attackRange || d.sqrMagnitude > 1e-6f && Vector3.Angle(frente, d) > m_attackAngle * 0.5f) continue;
            c.Damage(new HitData
            {
                m_damage = (m_weapon?.m_shared.m_damage ?? 1f) * m_damageMultiplier,
                m_pushForce = m_attackForce * m_forceMultiplier,
                m_dir = d.normalized
            });
            acertou = true;
        }
        if (acertou) m_character.GetComponentInChildren<CharacterAnimEvent>()?.Pausar(m_hitPause);
    }
}

/// <summary>Recebe os eventos dos clipes no GameObject do Animator.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;

    void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>Pausa de acerto: o clipe quase para ate o fim do tempo.</summary>
    public void Pausar(float tempo)
    {
        m_pauseTimer = tempo;
        if (m_animator != null) m_animator.speed = 0.001f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= dt;
        if (m_pauseTimer <= 0f && m_animator != null) m_animator.speed = 1f;
    }

    void OnAnimatorMove()
    {
        if (m_character != null && m_animator != null) m_character.AddRootMotion(m_animator.deltaPosition);
    }

    void Hit() => (m_character as Humanoid)?.OnAttackTrigger();
    void Chain() => (m_character as Humanoid)?.Encadear();
    void Stop() => (m_character as Humanoid)?.PararAtaque();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }

    void TrailOn() => m_character?.GetComponent<VisEquipment>()?.SetWeaponTrails(true);
    void TrailOff() => m_character?.GetComponent<VisEquipment>()?.SetWeaponTrails(false);
}
