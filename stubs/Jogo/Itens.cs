// Substituto das classes do jogo: itens, o equipamento visivel, o suporte de armas, o rastro de
// arma do jogo e o banco de prefabs (ObjectDB).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_variant;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public float m_damage = 10f;
        public Attack m_attack = new Attack();
        public Attack m_secondaryAttack = new Attack();
    }
}

/// <summary>Mostra o item da mao (o 'attach' do prefab) e o guardado nas costas (o 'attach_back', ativado).</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_backTool;
    public GameObject m_rightItemInstance, m_backItemInstance;
    string m_mao = "", m_costas = "";
    int m_varMao, m_varCostas;

    /// <summary>Um item ou variante nova troca a instancia; o estilo dela e com o proprio item.</summary>
    public void SetRightItem(string nome, int variante)
    {
        if (nome == m_mao && variante == m_varMao) return;
        m_mao = nome; m_varMao = variante;
        m_rightItemInstance = Trocar(m_rightItemInstance, nome, "attach", m_rightHand);
    }

    public void SetBackItem(string nome, int variante)
    {
        if (nome == m_costas && variante == m_varCostas) return;
        m_costas = nome; m_varCostas = variante;
        m_backItemInstance = Trocar(m_backItemInstance, nome, "attach_back", m_backTool);
    }

    static GameObject Trocar(GameObject velho, string nome, string filho, Transform onde)
    {
        if (velho != null) Destroy(velho);
        var fonte = ObjectDB.instance?.GetItemPrefab(nome)?.transform.Find(filho);
        if (fonte == null || onde == null) return null;
        var go = Instantiate(fonte.gameObject, onde);
        go.SetActive(true);
        return go;
    }

    public void SetWeaponTrails(bool ligar)
    {
        if (m_rightItemInstance == null) return;
        foreach (var t in m_rightItemInstance.GetComponentsInChildren<MeleeWeaponTrail>(true)) t.Emit = ligar;
    }
}

public class ItemStand : MonoBehaviour
{
    public Transform m_attachOther;
    public GameObject m_visualItem;
    public string m_visualName = "";
    public int m_visualVariant;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(string itemName, int variant)
    {
        if (m_visualName == itemName && m_visualVariant == variant) return;
        m_visualName = itemName; m_visualVariant = variant;
        if (m_visualItem != null) Destroy(m_visualItem);
        var attach = ObjectDB.instance?.GetItemPrefab(itemName)?.transform.Find("attach");
        m_visualItem = attach != null ? Instantiate(attach.gameObject, m_attachOther) : null;
    }
}

/// <summary>Rastro de arma do jogo: enquanto Emit (e habilitado), guarda as posicoes de _base e _tip.</summary>
public class MeleeWeaponTrail : MonoBehaviour
{
    [SerializeField] Material _material;
    [SerializeField] Transform _base;
    [SerializeField] Transform _tip;
    public bool Emit { get; set; }
    internal void Montar(Material m, Transform b, Transform t) { _material = m; _base = b; _tip = t; }
    public readonly List<(Vector3, Vector3)> m_pontos = new List<(Vector3, Vector3)>();

    void LateUpdate()
    {
        if (!Emit || _base == null || _tip == null) { m_pontos.Clear(); return; }
        m_pontos.Add((_base.position, _tip.position));
        if (m_pontos.Count > 30) m_pontos.RemoveAt(0);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    /// <summary>Chamado quando os prefabs do jogo ficam prontos.</summary>
    public static event Action m_prefabsProntos;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;
    public void Pronto() => m_prefabsProntos?.Invoke();
    public GameObject GetItemPrefab(string nome) => m_items.FirstOrDefault(i => i != null && i.name == nome);
}
