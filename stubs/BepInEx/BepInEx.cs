// Substituto do carregador (BepInEx): o plug-in base, que ganha seu arquivo de configuracao em
// Paths.ConfigPath/<guid>.cfg, e o ConfigFile em texto simples ([Secao] / Chave = valor).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string nome, string versao) { GUID = guid; Name = nome; Version = versao; }
    }

    public static class Paths
    {
        /// <summary>Pasta dos arquivos de configuracao: BepInEx/config na pasta atual, se o carregador nao disser outra.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        /// <summary>Caminho do dll do plug-in.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plug-in sem BepInPlugin.");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public Type SettingType { get; internal set; }
        public abstract object BoxedValue { get; }
        internal abstract bool LerTexto(string s);

        internal static string Texto(object v) => v is float f ? f.ToString(CultureInfo.InvariantCulture)
            : v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _arquivo;
        T _valor;
        internal ConfigEntry(ConfigFile arquivo) { _arquivo = arquivo; }

        public T Value
        {
            get => _valor;
            set { if (Equals(_valor, value)) return; _valor = value; _arquivo.Save(); }
        }
        public override object BoxedValue => _valor;

        internal override bool LerTexto(string s)
        {
            try { _valor = (T)Convert.ChangeType(s.Trim(), typeof(T), CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entradas = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _lidos = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string caminho, bool salvarAoCriar)
        {
            ConfigFilePath = caminho;
            if (File.Exists(caminho)) Reload();
            else if (salvarAoCriar) Save();
        }

        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, string descricao)
        {
            // A second Bind of the same section and key with another type fails this check and
            // adds a duplicate entry in this stub, while BepInEx throws an ArgumentException for a
            // type mismatch.
            if (_entradas.FirstOrDefault(e => e.Section == secao && e.Key == chave) is ConfigEntry<T> ja) return ja;
            var e = new ConfigEntry<T>(this) { Section = secao, Key = chave, Description = descricao, DefaultValue = padrao, SettingType = typeof(T) };
            if (!_lidos.TryGetValue((secao, chave), out var s) || !e.LerTexto(s)) e.LerTexto(ConfigEntryBase.Texto(padrao));
            _entradas.Add(e);
            Save();
            return e;
        }

        /// <summary>Rele o arquivo; um valor que nao se le fica como estava.</summary>
        public void Reload()
        {
            string secao = "";
            _lidos.Clear();
            foreach (var linha in File.ReadAllLines(ConfigFilePath))
            {
                var l = linha.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) secao = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                {
                    int i = l.IndexOf('=');
                    _lidos[(secao, l.Substring(0, i).Trim())] = l.Substring(i + 1).Trim();
                }
            }
            foreach (var e in _entradas)
                if (_lidos.TryGetValue((e.Section, e.Key), out var s)) e.LerTexto(s);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var lidos = _lidos.Where(p => !_entradas.Any(e => e.Section == p.Key.Item1 && e.Key == p.Key.Item2));
            var secoes = _entradas.Select(e => e.Section).Concat(lidos.Select(p => p.Key.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var secao in secoes)
            {
                sb.Append('[').Append(secao).Append("]\n\n");
                foreach (var e in _entradas.Where(e => e.Section == secao))
                    sb.Append("## ").Append(e.Description).Append("\n# Setting type: ").Append(e.SettingType.Name)
                      .Append("\n# Default value: ").Append(ConfigEntryBase.Texto(e.DefaultValue)).Append('\n')
                      .Append(e.Key).Append(" = ").Append(ConfigEntryBase.Texto(e.BoxedValue)).Append("\n\n");
                foreach (var p in lidos.Where(p => p.Key.Item1 == secao))
                    sb.Append(p.Key.Item2).Append(" = ").Append(p.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
