/*
 * Edge-case tests for the rules the mod keeps: how configured areas are clamped, which requests
 * the server refuses or answers again, where a peer's active area ends, that a throwing patched
 * call leaves no context behind, and how config text is parsed. They build the server and clients
 * through the same Host helpers as the feature tests.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static RenderLimits.Tests.Host;

namespace RenderLimits.Tests;

public class RuleTests
{
  [Fact]
  public void Clamping()
  {
    var server = Start(true);
    Set("General", "Loaded area", 0);
    // A loaded area of 0 is raised to 1, leaving far 4 - 1 = 3.
    Assert.Equal(new SimulationDistance(1, 3, true), server.m_simulationDistance);
    Set("General", "Generated area", 12);
    Set("General", "Loaded area", 11);
    // Both areas are capped at 10: loaded 11 and generated 12 each become 10, so far is 0.
    Assert.Equal(new SimulationDistance(10, 0, true), server.m_simulationDistance);
  }

  [Fact]
  public void ServerValidation()
  {
    var server = Start(true);
    var small = Client(server, 7, out var smallPeer);
    var wide = Client(server, 8, out _);
    var smallReplies = Receive<ZPackage>(small, Validated);
    var wideReplies = Receive<ZPackage>(wide, Validated);
    Request(small, new SimulationDistance(3, 1, true));
    Request(wide, new SimulationDistance(8, 8, true), 3);
    Set("Server", "Maximum generated area", 6);
    // Lowering the maximum to 6 resends only to the wide client, whose 8 + 8 = 16 no longer fits;
    // the small client's 3 + 1 = 4 still does.
    Assert.Equal((1, 2), (smallReplies.Count, wideReplies.Count));
    // The small client's request records an active area of 1.
    Assert.Equal(1, PeerActive.Get(smallPeer).RequestedActive);
  }

  [Fact]
  public void ActiveAreaShapes()
  {
    var client = Client(Start(true), 7, out _);
    Request(client, new SimulationDistance(1, 0, false), 9);
    // An active area of 9 is capped by the loaded area: with loaded 1, not even the next zone is
    // inside.
    Assert.False(ZDOMan.instance.IsInPeerActiveArea(At(1, 0), 7));
    Request(client, new SimulationDistance(5, 0, true), 9);
    Assert.True(ZDOMan.instance.IsInPeerActiveArea(At(4, 0), 7));
    // In the square shape, loaded area 5 reaches 4 zones out and stops at 5.
    Assert.False(ZDOMan.instance.IsInPeerActiveArea(At(5, 0), 7));
    Request(client, new SimulationDistance(5, 0, false), 9);
    Assert.False(ZDOMan.instance.IsInPeerActiveArea(At(4, 0), 7));
    // The round shape is tighter: on the same axis, zone 4 is already outside while zone 3 is
    // inside.
    Assert.True(ZDOMan.instance.IsInPeerActiveArea(At(3, 0), 7));
  }

  [Fact]
  public void ForcedZonesRefused()
  {
    var client = Client(Start(true), 7, out var peer);
    var replies = Receive<bool>(client, ForceZones.RPC_FORCE_ACTIVE_REPLY);
    ForceActive(client, 1, new Vector2s(1, 1));
    ForceActive(client, -1);
    ForceActive(client, 11, new Vector2s(1, 1));
    ForceActive(client, 2, new Vector2s(1, 1), new Vector2s(172, 0));
    // The first request is accepted, yet the peer ends with no zones: a refused request also drops
    // the zones accepted before it.
    Assert.Empty(PeerActive.Get(peer).Zones);
    Set("Server", "Allow force active", false);
    ForceActive(client, 1, new Vector2s(1, 1));
    // The refusals are a negative count, a count above the maximum of 10, a list holding (172, 0),
    // and any request once force active is turned off.
    Assert.Equal([true, false, false, false, false], replies);
  }

  [Fact]
  public void ContextRestoredWhenCallThrows()
  {
    Request(Client(Start(true), 7, out var peer), new SimulationDistance(3, 2, true), 2);
    var zdoPeer = new ZDOMan.ZDOPeer { m_peer = peer, m_zdos = [new ZDO { m_position = At(2, 0) }] };
    zdoPeer.ZDOSectorInvalidated(zdoPeer.m_zdos.First());
    // With an active area of 2, the object two zones away stays in the peer's list.
    Assert.Single(zdoPeer.m_zdos);
    ZoneSystem.instance.m_ghostZones = null;
    Assert.Throws<NullReferenceException>(() => ZoneSystem.instance.CreateGhostZones(At(0, 0)));
    // The zone system's distance is restored even though CreateGhostZones threw.
    Assert.Equal(new SimulationDistance(3, 1, true), ZoneSystem.instance.m_simulationDistance);
    Assert.Throws<NullReferenceException>(() => zdoPeer.ZDOSectorInvalidated(null));
    Assert.Null(PeerActive.Context);
  }

  [Fact]
  public void ConfigFile()
  {
    var client = Start(false, "Rules");
    var requests = Receive<ZPackage>(Connect(client, out var peer), RequestValid);
    PeerInfo(client, peer, 1);
    Set("Force active", "Rules", "1,1;x;2;3,3,3;4,4");
    // Only well-formed pairs survive: "x", "2" and "3,3,3" are skipped.
    Assert.Equal([new Vector2s(1, 1), new Vector2s(4, 4)], Configuration.ForceActive);
    var path = Host.Plugin.Config.ConfigFilePath;
    File.WriteAllText(path, File.ReadAllText(path).Replace("Loaded area = 3", "Loaded area = 2")
      .Replace("Generated area = 4", "Generated area = 6"));
    LimitManager.Reload(Host.Plugin.Config);
    Assert.Equal(2, requests.Count);
    // Loaded 2 and generated 6, read back from the rewritten file, give (2, 6 - 2 = 4).
    Assert.Equal(new SimulationDistance(2, 4, true), Read(requests[1]));
  }
}
