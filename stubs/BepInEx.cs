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
    public string GUID = guid, Name = name, Version = version;
  }

  public static class Paths
  {
    /// <summary>
    /// Here the config folder hangs off the current directory, whereas BepInEx sets its paths from
    /// its own install folder when it starts.
    /// </summary>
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
  public abstract class ConfigEntryBase(string section, string key, string description)
  {
    internal readonly string Section = section, Key = key, Description = description;
    public event EventHandler SettingChanged;

    // The value as the file writes it; setting it parses the file's text.
    internal abstract string Text { get; set; }

    internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
  }

  public class ConfigEntry<T>(ConfigFile file, string section, string key, T value, string description)
    : ConfigEntryBase(section, key, description)
  {
    private T value = value;

    public T Value
    {
      get => value;
      set
      {
        if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
        this.value = value;
        file.Save();
        OnSettingChanged();
      }
    }

    internal override string Text
    {
      get => $"{value}";
      set => this.value = (T)Convert.ChangeType(value, typeof(T));
    }
  }

  public class ConfigFile(string path)
  {
    private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
    public readonly string ConfigFilePath = path;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
      if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
      var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
      if (Read().TryGetValue((section, key), out var text)) entry.Text = text;
      entries[(section, key)] = entry;
      Save();
      return entry;
    }

    public void Reload()
    {
      var values = Read();
      foreach (var entry in entries.Values)
      {
        var before = entry.Text;
        if (values.TryGetValue((entry.Section, entry.Key), out var text)) entry.Text = text;
        if (entry.Text != before) entry.OnSettingChanged();
      }
    }

    private Dictionary<(string, string), string> Read()
    {
      var values = new Dictionary<(string, string), string>();
      var section = "";
      foreach (var line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : [])
        if (line.StartsWith('[')) section = line.Trim('[', ']');
        else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
          values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
      return values;
    }

    // Writes every bound entry and keeps the keys of the file that nothing has bound yet.
    internal void Save()
    {
      var values = Read();
      foreach (var entry in entries.Values) values[(entry.Section, entry.Key)] = entry.Text;
      var lines = new List<string>();
      foreach (var section in values.Keys.GroupBy(key => key.Item1))
      {
        lines.Add($"[{section.Key}]");
        foreach (var key in section)
        {
          // Only a "# " description line goes above each key here, whereas BepInEx also writes the
          // setting type and default value.
          if (entries.TryGetValue(key, out var entry)) lines.Add("# " + entry.Description);
          lines.Add($"{key.Item2} = {values[key]}");
        }

        lines.Add("");
      }

      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
      File.WriteAllLines(ConfigFilePath, lines);
    }
  }
}
