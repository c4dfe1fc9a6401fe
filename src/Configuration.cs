/*
 * Binds the mod's settings to the BepInEx config file and exposes their current values as static
 * properties. Init must run before any property is read, because every entry field stays null
 * until it is bound. The General settings and the maximum generated area call LimitManager back
 * whenever their value changes. The two force-active limits are only read, and changing them
 * triggers nothing. SelectWorld rebuilds the forced-zone set from a per-world key in the "Force
 * active" section and keeps one change handler on whichever world's entry is current, so a later
 * edit of that entry rebuilds the set and calls ForceZones.Send.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RenderLimits;

public static class Configuration
{
  private static ConfigFile config = null!;
  private static ConfigEntry<int> loadedArea = null!;
  private static ConfigEntry<int> generatedArea = null!;
  private static ConfigEntry<int> activeArea = null!;
  private static ConfigEntry<bool> classicShape = null!;
  private static ConfigEntry<int> maximumGeneratedArea = null!;
  private static ConfigEntry<bool> allowForceActive = null!;
  private static ConfigEntry<int> maximumForceActive = null!;
  /// <summary>
  /// Null until a world has been selected; it then holds the one entry whose SettingChanged carries
  /// ForceActiveChanged.
  /// </summary>
  private static ConfigEntry<string>? forceActive;

  public static int LoadedArea => loadedArea.Value;
  public static int GeneratedArea => generatedArea.Value;
  public static int ActiveArea => activeArea.Value;
  public static bool ClassicShape => classicShape.Value;
  public static int MaximumGeneratedArea => maximumGeneratedArea.Value;
  public static bool AllowForceActive => allowForceActive.Value;
  public static int MaximumForceActive => maximumForceActive.Value;
  /// <summary>
  /// SelectWorld replaces this set rather than clearing it, so a caller still holding the old set
  /// keeps the earlier zones.
  /// </summary>
  public static HashSet<Vector2s> ForceActive = new();

  public static void Init(ConfigFile file)
  {
    config = file;
    // The defaults give the game's own distance.
    loadedArea = Bind("General", "Loaded area", 3, "Zones loaded around the player.", LimitManager.Update);
    generatedArea = Bind("General", "Generated area", 4, "Zones generated around the player.", LimitManager.Update);
    activeArea = Bind("General", "Active area", 1, "Zones active around the player.", LimitManager.Update);
    // True keeps the areas square; false makes them round.
    classicShape = Bind("General", "Classic shape", true, "Square areas; else round.", LimitManager.Update);
    maximumGeneratedArea = Bind("Server", "Maximum generated area", 10, "Largest generated area for a client.",
      LimitManager.UpdateMaximum);
    // Bound directly rather than through the helper, so changing these two raises no callback
    // here.
    allowForceActive = file.Bind("Server", "Allow force active", true, "Clients may keep zones active.");
    maximumForceActive = file.Bind("Server", "Maximum force active", 10, "Zones one client may keep active.");
    InitSettings();
  }

  /// <summary>
  /// Attaches changed to the entry's SettingChanged. The file's Bind returns the existing entry for
  /// a repeated section and key, so calling Init a second time would attach every callback twice.
  /// </summary>
  private static ConfigEntry<T> Bind<T>(string section, string key, T value, string description, Action changed)
  {
    var entry = config.Bind(section, key, value, description);
    entry.SettingChanged += (_, _) => changed();
    return entry;
  }

  /// <summary>
  /// Applies the current values once without waiting for a change event; Init calls it last, after
  /// every entry is bound.
  /// </summary>
  public static void InitSettings() => LimitManager.Update();

  /// <summary>
  /// Selects the forced zones of the current world, written as x,y pairs separated by ;.
  /// </summary>
  public static void SelectWorld()
  {
    // Starts from an empty set, so with no network instance or an empty world name no forced zones
    // remain.
    ForceActive = new HashSet<Vector2s>();
    if (!ZNet.instance || ZNet.instance.GetWorldName() is not { Length: > 0 } world) return;
    // Each world gets its own key with an empty default. Selecting the same world again returns
    // the same entry, which is what the reference check below relies on.
    var entry = config.Bind("Force active", world, "", "Zones kept active, e.g. 0,0;3,-2.");
    // Moves the handler from the previous world's entry to this one, so each edit triggers one
    // rebuild rather than one per world visited.
    if (entry != forceActive)
    {
      if (forceActive != null) forceActive.SettingChanged -= ForceActiveChanged;
      forceActive = entry;
      entry.SettingChanged += ForceActiveChanged;
    }

    // Empty pieces are dropped, and pairs without exactly two parts or that fail to parse as short
    // are skipped silently: "1,1;x;2;3,3,3;4,4" keeps only (1, 1) and (4, 4). Repeated pairs
    // collapse in the set.
    foreach (var pair in entry.Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
      if (pair.Split(',') is [var x, var y] && short.TryParse(x, out var zoneX) && short.TryParse(y, out var zoneY))
        ForceActive.Add(new Vector2s(zoneX, zoneY));
  }

  /// <summary>
  /// Rebuilds the set before sending, so ForceZones.Send runs with the edited zones already in
  /// place.
  /// </summary>
  private static void ForceActiveChanged(object? sender, EventArgs args)
  {
    SelectWorld();
    ForceZones.Send();
  }
}
