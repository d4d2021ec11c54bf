// Substituto da biblioteca Jotunn: o log, o PrefabManager (prefabs do jogo, o aviso de que estao
// prontos e clones) e o ItemManager que registra itens no ObjectDB do jogo.
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object msg) => Console.WriteLine("[Info   :Jotunn] " + msg);
        public static void LogWarning(object msg) => Console.WriteLine("[Warning:Jotunn] " + msg);
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name;
        public string Description;

        internal void Aplicar(ItemDrop.SharedData s)
        {
            if (Name != null) s.m_name = Name;
            if (Description != null) s.m_description = Description;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal ItemConfig Config { get; }

        /// <summary>
        /// The fixReference argument is ignored in this stub; in Jotunn it marks the prefab so that
        /// its mock references are resolved to the game's real assets.
        /// </summary>
        public CustomItem(GameObject prefab, bool fixReference, ItemConfig config)
        {
            ItemPrefab = prefab;
            ItemDrop = prefab.GetComponent<ItemDrop>();
            Config = config;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Os prefabs do jogo estao prontos (o ObjectDB avisou).</summary>
        public static event Action OnVanillaPrefabsAvailable;
        Transform _clones;

        static PrefabManager() => ObjectDB.m_prefabsProntos += () => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string nome) => ObjectDB.instance?.GetItemPrefab(nome);

        /// <summary>Copia do prefab com outro nome, guardada sob um pai inativo (nao roda).</summary>
        public GameObject CreateClonedPrefab(string nome, GameObject base_)
        {
            if (_clones == null)
            {
                var pai = new GameObject("_clones_jotunn");
                pai.SetActive(false);
                _clones = pai.transform;
            }
            var c = UnityEngine.Object.Instantiate(base_, _clones);
            c.name = nome;
            return c;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem item)
        {
            var db = ObjectDB.instance;
            if (db == null || item.ItemDrop == null || db.GetItemPrefab(item.ItemPrefab.name) != null) return false;
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            item.Config?.Aplicar(item.ItemDrop.m_itemData.m_shared);
            db.m_items.Add(item.ItemPrefab);
            return true;
        }
    }
}
