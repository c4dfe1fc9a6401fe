// Stand-in for the BepInEx mod loader, which no registry serves: the plugin attribute, the plugin's
// base class and its config file, with only the members that RenderLimits and its host use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin(string guid, string name, string version) : Attribute
  {
    public string GUID = guid;
    public string Name = name;
    public string Version = version;
  }

  public static class Paths
  {
    public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
  }

  public class BaseUnityPlugin : MonoBehaviour
  {
    public ConfigFile Config;

    protected BaseUnityPlugin() =>
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));
  }
}

namespace BepInEx.Configuration
{
  public abstract class ConfigEntryBase(ConfigFile file, string section, string key, string description)
  {
    public readonly ConfigFile File = file;
    public readonly string Section = section, Key = key, Description = description;
    internal abstract string Text { get; }
    public event EventHandler SettingChanged;

    // Takes the file's text when it parses and differs; returns whether the value changed.
    internal abstract bool Parse(string text);

    internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
  }

  public class ConfigEntry<T>(ConfigFile file, string section, string key, T value, string description)
    : ConfigEntryBase(file, section, key, description)
  {
    private T value = value;

    public T Value
    {
      get => value;
      set
      {
        lock (File)
        {
          if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
          this.value = value;
          File.Save();
        }

        OnSettingChanged();
      }
    }

    internal override string Text => value?.ToString() ?? "";

    internal override bool Parse(string text)
    {
      T parsed;
      try
      {
        parsed = (T)Convert.ChangeType(text, typeof(T));
      }
      catch (FormatException)
      {
        return false;
      }

      if (EqualityComparer<T>.Default.Equals(value, parsed)) return false;
      value = parsed;
      return true;
    }
  }

  public class ConfigFile(string path)
  {
    private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
    public readonly string ConfigFilePath = path;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
      lock (this)
      {
        if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        if (Read().TryGetValue((section, key), out var text)) entry.Parse(text);
        entries[(section, key)] = entry;
        Save();
        return entry;
      }
    }

    public void Reload()
    {
      List<ConfigEntryBase> changed;
      lock (this)
      {
        var values = Read();
        changed = entries.Values.Where(e => values.TryGetValue((e.Section, e.Key), out var text) && e.Parse(text)).ToList();
      }

      foreach (var entry in changed) entry.OnSettingChanged();
    }

    private Dictionary<(string, string), string> Read()
    {
      var values = new Dictionary<(string, string), string>();
      if (!System.IO.File.Exists(ConfigFilePath)) return values;
      var section = "";
      foreach (var line in System.IO.File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
        if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
        else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
          values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
      return values;
    }

    // Writes every bound entry and keeps the file's keys that nothing has bound yet.
    internal void Save()
    {
      var values = Read();
      foreach (var entry in entries.Values) values[(entry.Section, entry.Key)] = entry.Text;
      var lines = new List<string>();
      foreach (var section in values.Keys.GroupBy(k => k.Item1))
      {
        lines.Add($"[{section.Key}]");
        foreach (var key in section)
        {
          if (entries.TryGetValue(key, out var entry)) lines.Add("# " + entry.Description);
          lines.Add($"{key.Item2} = {values[key]}");
        }

        lines.Add("");
      }

      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
      System.IO.File.WriteAllLines(ConfigFilePath, lines);
    }
  }
}
