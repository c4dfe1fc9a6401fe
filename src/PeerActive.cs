/*
 * Holds per-peer data on the server and a current peer context used while one peer is processed.
 * Enter swaps in a peer and returns the previous one, so patches can restore it afterwards. Send
 * and Apply carry the request and the validated reply of the simulation-distance handshake, and
 * the request also carries the client's active size. Revalidate re-clamps stored requests, and
 * Widest merges every peer's distance with a given one.
 */
using System;
using System.Collections.Generic;

namespace RenderLimits;

public static class PeerActive
{
  private static readonly Dictionary<ZNetPeer, PeerData> Peers = new();
  /// <summary>
  /// Null means no peer is being processed, and lookups then fall back to this instance's own
  /// values.
  /// </summary>
  public static ZNetPeer? Context;

  public static ZNetPeer? Enter(ZNetPeer peer)
  {
    var previous = Context;
    Context = peer;
    return previous;
  }

  public static PeerData Get(ZNetPeer peer)
  {
    // Creates default data on first access, which stays until Remove is called on disconnect.
    if (!Peers.TryGetValue(peer, out var data)) Peers[peer] = data = new PeerData();
    return data;
  }

  public static void Remove(ZNetPeer peer) => Peers.Remove(peer);

  /// <summary>
  /// The requested size is capped by what the near distance allows: a request of 5 with non-classic
  /// near 3 gives min(5, 2) = 2.
  /// </summary>
  public static int Active(ZNetPeer? peer) => peer == null
    ? Math.Min(LimitManager.RequestedActive, LimitManager.MaxActive(ZNet.instance.GetSyncedSimulationDistance()))
    : Math.Min(Get(peer).RequestedActive, LimitManager.MaxActive(peer.m_simulationDistance));

  private const string RPC_REQUEST = "RPC_RequestValidSimulationDistance";
  private const string RPC_VALIDATED = "RPC_ValidatedSimulationDistance";

  public static void Send(ZNet net)
  {
    var rpc = net.GetServerRPC();
    if (rpc == null) return;
    var package = new ZPackage();
    LimitManager.Current.Serialize(ref package);
    package.Write(LimitManager.RequestedActive);
    rpc.Invoke(RPC_REQUEST, package);
  }

  public static void Apply(ZNetPeer peer, SimulationDistance validated)
  {
    // Stored on the peer before replying, so server-side lookups with this peer as context use the
    // validated value.
    peer.m_simulationDistance = validated;
    var package = new ZPackage();
    validated.Serialize(ref package);
    peer.m_rpc.Invoke(RPC_VALIDATED, package);
  }

  public static void Revalidate(ZNet net)
  {
    foreach (var peer in net.GetPeers())
    {
      // Peers that never sent a request are skipped.
      if (!Peers.TryGetValue(peer, out var data) || data.Requested is not { } requested) continue;
      var validated = LimitManager.Limit(requested);
      // Only peers whose clamped value differs get a new reply.
      if (!validated.Equals(peer.m_simulationDistance)) Apply(peer, validated);
    }
  }

  /// <summary>
  /// Field-wise maximum over the given distance and all connected peers; the result is classic if
  /// any of them is.
  /// </summary>
  public static SimulationDistance Widest(SimulationDistance own)
  {
    foreach (var peer in ZNet.instance.GetPeers())
      own = LimitManager.Max(own, peer.m_simulationDistance);
    return own;
  }
}
