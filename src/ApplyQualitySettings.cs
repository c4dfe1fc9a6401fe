/*
 * After the graphics manager applies quality settings, configuration settings are initialized
 * again.
 */
using HarmonyLib;

namespace RenderLimits;

[HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
public class ApplyQualitySettings
{
  private static void Postfix()
  {
    Configuration.InitSettings();
  }
}
