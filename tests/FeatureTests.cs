/*
 * Scenario tests for the mod as a whole. Each test starts a server or client through the shared
 * Host helpers, changes settings or sends requests, and then asserts on the game state that the
 * patched methods leave behind. Distances are compared as SimulationDistance(near, far, classic),
 * where far is the generated area minus the loaded area. Several tests use their own world name so
 * that the Force active key they set stays apart from the others. The reload test points the
 * shared watcher at the config file only while it runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using static RenderLimits.Tests.Host;

namespace RenderLimits.Tests;

public class FeatureTests
{
  [Fact]
  public void LoadTheMod()
  {
    foreach (var line in new[]
             {
               "Loaded area = 2", "Generated area = 4", "Active area = 1", "Classic shape = True",
               "Maximum generated area = 10", "Allow force active = True", "Maximum force active = 10"
             })
      Assert.Contains(line, LoadedFile);
    // Loaded area 2 and generated area 4 give near 2 and far 4 - 2 = 2.
    Assert.Equal(new SimulationDistance(2, 2, true), LoadedDistance);
  }

  [Fact]
  public void OwnSimulationDistance()
  {
    Start(false);
    Set("General", "Generated area", 8);
    Set("General", "Classic shape", false);
    var server = new ZNet { m_isServer = true, m_isDedicated = true };
    server.Start();
    // Generated 8 with the loaded area of 3 gives far 5, and the round shape turns IsClassic off;
    // the same value is expected in both the graphics settings and the zone system.
    Assert.Equal(new SimulationDistance(3, 5, false), GraphicsSettingsManager.GetSimulationDistance());
    Assert.Equal(new SimulationDistance(3, 5, false), ZoneSystem.instance.m_simulationDistance);
  }

  [Fact]
  public void ClientSync()
  {
    var client = Start(false);
    var server = Connect(client, out var peer);
    var requests = Receive<ZPackage>(server, RequestValid);
    PeerInfo(client, peer, 1);
    Set("General", "Active area", 2);
    client.SimulationDistanceServerHandshake();
    // Three requests are expected in all. The last carries the client's own distance, with far 4 -
    // 3 = 1, followed by the active area as a separate int.
    Assert.Equal(3, requests.Count);
    Assert.Equal(new SimulationDistance(3, 1, true), Read(requests[2]));
    Assert.Equal(2, requests[2].ReadInt());
    server.Invoke(Validated, Package(package => new SimulationDistance(5, 0, false).Serialize(ref package)));
    Assert.Equal(new SimulationDistance(5, 0, false), client.m_simulationDistance);
    // The client stores the server's reply as sent, but the synced distance keeps the client's own
    // loaded area of 3 in place of the 5.
    Assert.Equal(new SimulationDistance(3, 0, false), client.GetSyncedSimulationDistance());
  }

  [Fact]
  public void ServerValidation()
  {
    var server = Start(true);
    var client = Client(server, 7, out var peer);
    var replies = Receive<ZPackage>(client, Validated);
    Request(client, new SimulationDistance(8, 8, true), 3);
    // Generated 8 + 8 = 16 is cut to the maximum of 10, so far becomes 10 - 8 = 2.
    Assert.Equal(new SimulationDistance(8, 2, true), Read(replies[0]));
    Assert.Equal(3, PeerActive.Get(peer).RequestedActive);
    server.Disconnect(peer);
    // Disconnecting clears the peer's stored request.
    Assert.Null(PeerActive.Get(peer).Requested);
  }

  [Fact]
  public void PerPeerActiveArea()
  {
    var server = Start(true);
    var client = Client(server, 7, out var peer);
    Request(client, new SimulationDistance(4, 0, true), 2);
    ZDO near = new() { m_position = At(2, 2) }, far = new() { m_position = At(3, 0), m_owner = 7 };
    ZDOMan.instance.m_objects.AddRange([near, far]);
    ZDOMan.instance.ReleaseNearbyZDOS(peer.m_refPos, 7);
    // With an active area of 2, zone (2, 2) is inside, so the unowned object goes to peer 7. Zone
    // (3, 0) lies outside, so peer 7's object there is released to 0. PointInsideActiveArea by
    // itself admits only zones within one of the centre.
    Assert.Equal((7, 0), (near.GetOwner(), far.GetOwner()));
    // The per-peer context is cleared once the call returns.
    Assert.Null(PeerActive.Context);
  }

  [Fact]
  public void GhostZonesOfTheWidestPeer()
  {
    var server = Start(true);
    Client(server, 7, out var peer);
    peer.m_simulationDistance = new SimulationDistance(3, 2, true);
    ZoneSystem.instance.CreateGhostZones(At(0, 0));
    // The peer's 3 + 2 - 1 = 4 reaches the corner (4, -4), beyond the 3 that the server's own (3,
    // 1) gives, and the zone system's distance is set back afterwards.
    Assert.Contains(new Vector2s(4, -4), ZoneSystem.instance.m_ghostZones);
    Assert.Equal(new SimulationDistance(3, 1, true), ZoneSystem.instance.m_simulationDistance);
  }

  [Fact]
  public void ForcedZonesClientSide()
  {
    var client = Start(false, "ClientZones");
    Set("Force active", "ClientZones", "5,5");
    var server = Connect(client, out var peer);
    var requests = Receive<ZPackage>(server, ForceZones.RPC_FORCE_ACTIVE);
    PeerInfo(client, peer, 1);
    // Forced zones count as active only after the server accepts them, and a false reply withdraws
    // that again.
    Assert.False(ZNetScene.PointInsideActiveArea(At(5, 5), At(0, 0)));
    server.Invoke(ForceZones.RPC_FORCE_ACTIVE_REPLY, true);
    Assert.True(ZNetScene.PointInsideActiveArea(At(5, 5), At(0, 0)));
    Set("Force active", "ClientZones", "5,5;6,6");
    // Each change of the entry sends the zone count first: one zone, then two.
    Assert.Equal([1, 2], requests.ConvertAll(request => request.ReadInt()));
    server.Invoke(ForceZones.RPC_FORCE_ACTIVE_REPLY, false);
    Assert.False(ZNetScene.PointInsideActiveArea(At(5, 5), At(0, 0)));
  }

  [Fact]
  public void ForcedZonesServerSide()
  {
    var server = Start(true);
    var client = Client(server, 7, out var peer);
    var replies = Receive<bool>(client, ForceZones.RPC_FORCE_ACTIVE_REPLY);
    ZDO dropped = new() { m_position = At(9, 0), m_owner = 7 }, kept = new() { m_position = At(8, 0), m_owner = 7 },
      active = new() { m_position = At(0, 0), m_owner = 7 }, other = new() { m_position = At(9, 0), m_owner = 8 };
    ZDOMan.instance.m_objects.AddRange([dropped, kept, active, other]);
    ForceActive(client, 3, new Vector2s(8, 0), new Vector2s(9, 0), new Vector2s(0, 0));
    ForceActive(client, 1, new Vector2s(8, 0));
    Assert.Equal([true, true], replies);
    Assert.Equal([new Vector2s(8, 0)], PeerActive.Get(peer).Zones);
    // Of peer 7's objects, only the one in (9, 0) is released, since that zone left its forced
    // list and lies outside its active area. (8, 0) is still forced and (0, 0) is active. Peer 8's
    // object is untouched.
    Assert.Equal((0, 7, 7, 8), (dropped.GetOwner(), kept.GetOwner(), active.GetOwner(), other.GetOwner()));
  }

  [Fact]
  public void ForcedZonesKeptAlive()
  {
    var server = Start(true, "KeptZones");
    Set("Force active", "KeptZones", "5,5");
    var client = Client(server, 7, out var peer);
    ForceActive(client, 1, new Vector2s(6, 6));
    ZDO local = new() { m_position = At(5, 5) }, remote = new() { m_position = At(6, 6) };
    ZDOMan.instance.m_objects.AddRange([local, remote]);
    ZoneSystem.instance.m_simulationDistance = new SimulationDistance(1, 0, true);
    // Both calls report a new zone. With area 0 the second call would find (0, 0) already loaded,
    // so the server's forced zone (5, 5) must be the one added.
    Assert.True(ZoneSystem.instance.CreateLocalZones(At(0, 0)));
    Assert.True(ZoneSystem.instance.CreateLocalZones(At(0, 0)));
    Assert.True(ZoneSystem.instance.IsZoneLoaded(new Vector2s(5, 5)));
    ZNetScene.instance.CreateObjects(new List<ZDO>());
    // Objects in the server's own forced zone are created even from an empty list, while the
    // client's forced zone (6, 6) is not.
    Assert.Equal([local], ZNetScene.instance.m_instances);
    var syncList = new List<ZDO>();
    ZDOMan.instance.CreateSyncList(new ZDOMan.ZDOPeer { m_peer = peer }, syncList);
    // Peer 7's sync list holds only the object in its forced zone (6, 6).
    Assert.Equal([remote], syncList);
  }

  [Fact]
  public void SpawnersInForcedZones()
  {
    Start(true, "SpawnerZones");
    Set("Force active", "SpawnerZones", "5,5");
    SpawnArea forced = new() { m_triggerDistance = 10 }, other = new() { m_triggerDistance = 10 };
    forced.transform.position = At(5, 5);
    other.transform.position = At(6, 6);
    var spawner = new CreatureSpawner { m_triggerDistance = 10 };
    spawner.transform.position = At(5, 5);
    // All three have the same trigger distance of 10. The two in the forced zone (5, 5) update,
    // and the one in (6, 6) does not.
    Assert.Equal((true, false, true), (forced.UpdateSpawn(), other.UpdateSpawn(), spawner.UpdateSpawner()));
  }

  [Fact]
  public void ConfigFileReload()
  {
    var server = Start(true);
    var client = Client(server, 7, out var peer);
    Request(client, new SimulationDistance(8, 8, true));
    var path = Host.Plugin.Config.ConfigFilePath;
    // The trailing space keeps the text the same length as with 10.
    var text = File.ReadAllText(path).Replace("Maximum generated area = 10", "Maximum generated area = 6 ");
    // The filter goes back to "none" even if the wait fails, so the watcher follows the file only
    // during this test.
    Watcher.Filter = Path.GetFileName(path);
    try
    {
      // One write of the same length, shared as an editor's, so that the watcher reads one change.
      using (var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read))
        file.Write(Encoding.UTF8.GetBytes(text));
      // Polls for up to 600 × 100 ms = 60 seconds, because the watcher reports the change on
      // another thread.
      for (var i = 0; i < 600 && peer.m_simulationDistance.NearSimulationDistance != 6; ++i) Thread.Sleep(100);
    }
    finally
    {
      Watcher.Filter = "none";
    }

    // The peer's requested (8, 8) is clamped to the new maximum of 6, giving near 6 and far 0.
    Assert.Equal(new SimulationDistance(6, 0, true), peer.m_simulationDistance);
  }

  [Fact]
  public void ReapplyAfterQualitySettings()
  {
    var server = Start(true);
    server.m_simulationDistance = SimulationDistance.OriginalDistance with { IsClassic = false };
    GraphicsSettingsManager.ApplyQualitySettings();
    // After the quality settings are applied, the distance is expected back at the original value,
    // undoing the changed shape.
    Assert.Equal(SimulationDistance.OriginalDistance, server.m_simulationDistance);
  }
}
