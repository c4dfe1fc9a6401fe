/*
 * Replaces the network's simulation-distance handshake. Local reads return LimitManager.Current,
 * and the handshake runs LimitManager.Sync. The server stores each client's request and active
 * size and answers with a clamped value, which the client applies as it comes. Connection setup
 * registers the force-zone RPCs on the matching side and, on a client, sends both requests;
 * disconnect drops the peer's stored data.
 */
using System;
using HarmonyLib;

namespace RenderLimits;

[HarmonyPatch]
public static class ZNetPatches
{
  [HarmonyPatch(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.GetSimulationDistance))]
  [HarmonyPrefix]
  private static bool GetSimulationDistance(ref SimulationDistance __result)
  {
    __result = LimitManager.Current;
    // Returning false skips the patched method, as every prefix in this class does.
    return false;
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.SimulationDistanceServerHandshake))]
  [HarmonyPrefix]
  private static bool SimulationDistanceServerHandshake(ZNet __instance)
  {
    LimitManager.Sync(__instance);
    return false;
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetSyncedSimulationDistance))]
  [HarmonyPrefix]
  private static bool GetSyncedSimulationDistance(ZNet __instance, ref SimulationDistance __result)
  {
    // With a peer context the server uses that peer's validated distance; otherwise it uses the
    // field-wise smaller of the applied and configured values.
    __result = PeerActive.Context?.m_simulationDistance ??
               LimitManager.Min(__instance.m_simulationDistance, LimitManager.Current);
    return false;
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ValidatedSimulationDistance))]
  [HarmonyPrefix]
  private static bool ValidatedSimulationDistance(ZNet __instance, ZPackage pkg)
  {
    // The server has already clamped this value, so it is applied without further limits.
    __instance.ApplySimulationDistance(SimulationDistance.Deserialize(ref pkg));
    return false;
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_RequestValidSimulationDistance))]
  [HarmonyPrefix]
  private static bool RequestValidSimulationDistance(ZNet __instance, ZRpc rpc, ZPackage pkg)
  {
    // Only the server answers; other instances drop the request.
    if (!__instance.IsServer()) return false;
    var peer = __instance.GetPeer(rpc);
    var data = PeerActive.Get(peer);
    var requested = SimulationDistance.Deserialize(ref pkg);
    // The unclamped request is kept so Revalidate can re-clamp it when the maximum changes.
    data.Requested = requested;
    // Optional trailing value, read only if bytes remain after the distance; negative values
    // become 0.
    if (pkg.GetPos() < pkg.Size()) data.RequestedActive = Math.Max(0, pkg.ReadInt());
    PeerActive.Apply(peer, LimitManager.Limit(requested));
    return false;
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
  [HarmonyPostfix]
  private static void Start(ZNet __instance)
  {
    Configuration.SelectWorld();
    // A client uses no force zones of its own until the server's reply accepts them.
    ForceZones.Accepted = __instance.IsServer();
    if (__instance.IsDedicated()) __instance.ApplySimulationDistance(LimitManager.Current);
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
  [HarmonyPostfix]
  private static void Disconnect(ZNetPeer peer) => PeerActive.Remove(peer);

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
  [HarmonyPostfix]
  private static void PeerInfo(ZNet __instance, ZRpc rpc)
  {
    if (__instance.GetPeer(rpc).m_uid == 0) return;
    if (__instance.IsServer())
    {
      rpc.Register(ForceZones.RPC_FORCE_ACTIVE, (Action<ZRpc, ZPackage>)ForceZones.RPC_ForceActive);
      return;
    }

    rpc.Register(ForceZones.RPC_FORCE_ACTIVE_REPLY, (Action<ZRpc, bool>)ForceZones.RPC_ForceActiveReply);
    // Called before both sends, so the requests are built after the selection.
    Configuration.SelectWorld();
    PeerActive.Send(__instance);
    ForceZones.Send();
  }
}
