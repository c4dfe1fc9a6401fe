/*
 * Keeps a set of force-active zones and negotiates it between client and server. A client sends
 * its configured zones with Send. The server's RPC_ForceActive checks them against the allow flag,
 * a count limit and a coordinate range, and stores them per peer. It then releases ownership of
 * objects in zones the peer dropped and replies whether the zones were accepted. The reply sets
 * Accepted, which gates Local, and For picks the per-peer set on the server or Local otherwise.
 */
using System;
using System.Collections.Generic;

namespace RenderLimits;

public static class ForceZones
{
  public const string RPC_FORCE_ACTIVE = "RenderLimits_ForceActive";
  public const string RPC_FORCE_ACTIVE_REPLY = "RenderLimits_ForceActiveReply";
  /// <summary>
  /// Shared empty set that Local returns while the server has rejected the zones.
  /// </summary>
  private static readonly HashSet<Vector2s> None = new();

  public static HashSet<Vector2s> Local
  {
    get { return !Accepted ? None : Configuration.ForceActive; }
  }

  /// <summary>
  /// Uses the peer set by PeerActive.Enter during per-peer work, and falls back to Local when there
  /// is no context.
  /// </summary>
  public static HashSet<Vector2s> Current => For(PeerActive.Context);

  public static HashSet<Vector2s> For(ZNetPeer? peer) => peer != null ? PeerActive.Get(peer).Zones : Local;

  /// <summary>
  /// ZNetPatches.Start sets this to whether this instance is the server, and the server's reply
  /// overwrites it.
  /// </summary>
  public static bool Accepted = true;

  public static void Send()
  {
    var net = ZNet.instance;
    // Only clients send; a server reads its own configuration through Local.
    if (!net || net.IsServer()) return;
    var package = new ZPackage();
    package.Write(Configuration.ForceActive.Count);
    foreach (var zone in Configuration.ForceActive) package.Write(zone);
    net.GetServerRPC()?.Invoke(RPC_FORCE_ACTIVE, package);
  }

  public static void RPC_ForceActive(ZRpc rpc, ZPackage package)
  {
    var peer = ZNet.instance.GetPeer(rpc);
    var data = PeerActive.Get(peer);
    var previous = data.Zones;
    var forceZones = new HashSet<Vector2s>();
    var accepted = Configuration.AllowForceActive;
    if (accepted)
    {
      var count = package.ReadInt();
      // Limit in zone coordinates; for example, a zone size of 64 gives 11000 / 64 = 171.875,
      // truncated to 171.
      var limit = (int)(11000 / ZoneSystem.instance.m_zoneSize);
      accepted = count >= 0 && count <= Configuration.MaximumForceActive;
      // Stops at the first out-of-range zone and leaves the rest of the package unread; that zone
      // was already added, but the set is cleared below.
      for (var i = 0; accepted && i < count; ++i)
      {
        var zone = package.ReadVector2s();
        accepted = Math.Abs(zone.x) <= limit && Math.Abs(zone.y) <= limit;
        forceZones.Add(zone);
      }
    }

    // Any rejection drops every zone, so the peer ends up with none rather than a partial set.
    if (!accepted) forceZones.Clear();
    data.Zones = forceZones;
    // Runs after the new set is stored; only zones missing from the new set are searched for
    // objects to release.
    Release(previous, forceZones, peer.m_uid);
    rpc.Invoke(RPC_FORCE_ACTIVE_REPLY, accepted);
  }

  public static void RPC_ForceActiveReply(ZRpc rpc, bool accepted) => Accepted = accepted;

  /// <summary>
  /// Gathers objects from every dropped zone, then sets owner 0 on those owned by this uid that lie
  /// outside its active area.
  /// </summary>
  private static void Release(HashSet<Vector2s> previous, HashSet<Vector2s> current, long uid)
  {
    var manager = ZDOMan.instance;
    var sectors = new HashSet<ZoneSystem.SectorIndex>();
    var objects = new List<ZDO>();
    foreach (var zone in previous)
      if (!current.Contains(zone))
        manager.FindObjects(zone, objects, sectors);
    foreach (var zdo in objects)
      if (zdo.GetOwner() == uid && !manager.IsInPeerActiveArea(zdo.GetPosition(), uid))
        zdo.SetOwner(0);
  }
}
