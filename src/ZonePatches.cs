/*
 * Widens active and generated areas to cover force-active zones and per-peer settings. Prefixes on
 * the ZDO manager set PeerActive.Context to the peer being processed. Matching finalizers restore
 * the previous context even if the method throws, so active-area checks inside use that peer's
 * active size and zones. The fixed active radius is replaced by the configured size, points in
 * force zones count as active, and force-zone objects are added to nearby-object searches.
 * Ghost-zone creation briefly uses the widest distance among all peers, and local-zone creation
 * pokes force zones when nothing else was created.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RenderLimits;

[HarmonyPatch]
public static class ZonePatches
{
  /// <summary>
  /// Half a zone is added, so an active size of 1 gives 1.5, the same as the constant this
  /// replaces.
  /// </summary>
  private static float ActiveRange() => PeerActive.Active(PeerActive.Context) + 0.5f;

  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateLocalZones))]
  [HarmonyPostfix]
  private static void CreateLocalZones(ZoneSystem __instance, ref bool __result)
  {
    // Tries force zones only when the patched pass created nothing, and stops at the first zone
    // that PokeLocalZone reports true for.
    if (__result) return;
    foreach (var zone in ForceZones.Local)
      if (__instance.PokeLocalZone(zone))
      {
        __result = true;
        break;
      }
  }

  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateGhostZones))]
  [HarmonyPrefix]
  private static void CreateGhostZones_Prefix(ZoneSystem __instance, out SimulationDistance __state)
  {
    // The saved distance travels in __state to the finalizer, so the widened value lasts only for
    // this call.
    __state = __instance.m_simulationDistance;
    __instance.m_simulationDistance = PeerActive.Widest(__state);
  }

  [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateGhostZones))]
  [HarmonyFinalizer]
  private static Exception? CreateGhostZones_Finalizer(ZoneSystem __instance, SimulationDistance __state,
    Exception? __exception)
  {
    // Runs even when the method throws; returning __exception passes the same exception on.
    __instance.m_simulationDistance = __state;
    return __exception;
  }

  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.PointInsideActiveArea))]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction> PointInsideActiveArea_Transpiler(IEnumerable<CodeInstruction> instructions)
    => new CodeMatcher(instructions).MatchStartForward(new CodeMatch(OpCodes.Ldc_R4, 1.5f))
      .Set(OpCodes.Call, AccessTools.Method(typeof(ZonePatches), nameof(ActiveRange))).InstructionEnumeration();

  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.PointInsideActiveArea))]
  [HarmonyPostfix]
  private static void PointInsideActiveArea_Postfix(Vector3 point, ref bool __result)
  {
    // Only turns false into true, so force zones add area but never remove any.
    if (!__result && ForceZones.Current.Contains(ZoneSystem.GetZone(point))) __result = true;
  }

  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
  [HarmonyPrefix]
  private static void CreateObjects(List<ZDO> currentNearObjects)
  {
    var manager = ZDOMan.instance;
    // Uses this instance's own zones and only those that are loaded.
    foreach (var zone in ForceZones.Local)
      if (ZoneSystem.instance.IsZoneLoaded(zone))
        manager.FindObjects(zone, currentNearObjects, manager.m_visitedSectorIndices);
  }

  /// <summary>
  /// Inserts a call just after the first HashSet Clear, passing the manager (argument 0) and
  /// argument 3, the object list, so force-zone objects join each sector search.
  /// </summary>
  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects))]
  [HarmonyTranspiler]
  private static IEnumerable<CodeInstruction>
    FindSectorObjects_Transpiler(IEnumerable<CodeInstruction> instructions) => new CodeMatcher(instructions)
    .MatchStartForward(
      new CodeMatch(OpCodes.Callvirt,
        AccessTools.Method(typeof(HashSet<ZoneSystem.SectorIndex>), nameof(HashSet<ZoneSystem.SectorIndex>.Clear))))
    .Advance(1)
    .Insert(new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_3),
      new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZonePatches), nameof(AddForceZones))))
    .InstructionEnumeration();

  private static void AddForceZones(ZDOMan manager, List<ZDO> objects)
  {
    // Uses the context-aware set, so during a peer's sync list that peer's zones are added.
    foreach (var zone in ForceZones.Current)
      manager.FindObjects(zone, objects, manager.m_visitedSectorIndices);
  }

  /// <summary>
  /// Each prefix below keeps the previous context in __state, so nested calls restore the right
  /// peer.
  /// </summary>
  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
  [HarmonyPrefix]
  private static void CreateSyncList_Prefix(ZDOMan.ZDOPeer peer, out ZNetPeer? __state)
    => __state = PeerActive.Enter(peer.m_peer);

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
  [HarmonyPrefix]
  private static void ActiveArea_Prefix(long uid, out ZNetPeer? __state)
    => __state = PeerActive.Enter(ZNet.instance.GetPeer(uid));

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.IsInPeerActiveArea))]
  [HarmonyPrefix]
  private static void IsInPeerActiveArea_Prefix(long uid, out ZNetPeer? __state) => ActiveArea_Prefix(uid, out __state);

  [HarmonyPatch(typeof(ZDOMan.ZDOPeer), nameof(ZDOMan.ZDOPeer.ZDOSectorInvalidated))]
  [HarmonyPrefix]
  private static void ZDOSectorInvalidated(ZDOMan.ZDOPeer __instance, out ZNetPeer? __state)
    => __state = PeerActive.Enter(__instance.m_peer);

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
  [HarmonyFinalizer]
  private static Exception? RestoreContext(ZNetPeer? __state, Exception? __exception)
  {
    PeerActive.Context = __state;
    return __exception;
  }

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
  [HarmonyFinalizer]
  private static Exception? ReleaseNearbyZDOS_Finalizer(ZNetPeer? __state, Exception? __exception) =>
    RestoreContext(__state, __exception);

  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.IsInPeerActiveArea))]
  [HarmonyFinalizer]
  private static Exception? IsInPeerActiveArea_Finalizer(ZNetPeer? __state, Exception? __exception) =>
    RestoreContext(__state, __exception);

  [HarmonyPatch(typeof(ZDOMan.ZDOPeer), nameof(ZDOMan.ZDOPeer.ZDOSectorInvalidated))]
  [HarmonyFinalizer]
  private static Exception? ZDOSectorInvalidated_Finalizer(ZNetPeer? __state, Exception? __exception) =>
    RestoreContext(__state, __exception);
}
