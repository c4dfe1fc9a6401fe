/*
 * Gives spawners in this instance's force-active zones an effectively unlimited trigger distance.
 * Transpilers replace loads of the trigger-distance field with a call. Because the spawner is
 * already on the stack, the call takes it and returns either the stored distance or a very large
 * value.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenderLimits;

[HarmonyPatch]
public static class SpawnerPatches
{
  private static float Range(Component spawner, float triggerDistance)
  {
    var forceZones = ForceZones.Local;
    // The Count check skips the zone lookup when no zones are set.
    return forceZones.Count != 0 && forceZones.Contains(ZoneSystem.GetZone(spawner.transform.position))
      ? 9999999f
      : triggerDistance;
  }

  private static float SpawnAreaRange(SpawnArea spawner) => Range(spawner, spawner.m_triggerDistance);

  private static float CreatureSpawnerRange(CreatureSpawner spawner) => Range(spawner, spawner.m_triggerDistance);

  /// <summary>
  /// Only the first load of the field in this method is replaced.
  /// </summary>
  [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.UpdateSpawn))]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction> SpawnAreaUpdateSpawn(IEnumerable<CodeInstruction> instructions) => new CodeMatcher(instructions)
    .MatchStartForward(
      new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(SpawnArea), "m_triggerDistance")))
    .Set(OpCodes.Call, AccessTools.Method(typeof(SpawnerPatches), nameof(SpawnAreaRange))).InstructionEnumeration();

  /// <summary>
  /// Repeat replaces every load of the field in this method, not just the first.
  /// </summary>
  [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.UpdateSpawner))]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction> CreatureSpawnerUpdateSpawner(IEnumerable<CodeInstruction> instructions) =>
    new CodeMatcher(instructions).MatchStartForward(
        new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(CreatureSpawner), "m_triggerDistance")))
      .Repeat(matcher => matcher.SetAndAdvance(OpCodes.Call,
        AccessTools.Method(typeof(SpawnerPatches), nameof(CreatureSpawnerRange)))).InstructionEnumeration();
}
