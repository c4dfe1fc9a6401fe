/*
 * Plugin entry point: binds the settings, applies every Harmony patch in the assembly, then
 * watches the config file so that an edit on disk calls LimitManager.Reload.
 */
using System.IO;
using BepInEx;
using HarmonyLib;

namespace RenderLimits;

[BepInPlugin("RenderLimits", "RenderLimits", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
  private FileSystemWatcher? watcher;

  public void Awake()
  {
    Configuration.Init(Config);
    new Harmony("RenderLimits").PatchAll();
    watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath)!, Path.GetFileName(Config.ConfigFilePath));
    watcher.Changed += (_, _) => LimitManager.Reload(Config);
    watcher.EnableRaisingEvents = true;
  }
}
