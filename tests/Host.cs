using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenderLimits.Tests;

// Loads the mod once, as the mod loader does, and plays the game's host; the tests share the
// patches and the mod's static state, so they run one at a time.
public static class Host
{
  public const string Validated = "RPC_ValidatedSimulationDistance";
  public const string RequestValid = "RPC_RequestValidSimulationDistance";
  public static readonly Plugin Plugin;
  public static readonly string LoadedFile;
  public static readonly SimulationDistance LoadedDistance;

  static Host()
  {
    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "RenderLimits-" + Guid.NewGuid());
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(Path.Combine(Paths.ConfigPath, "RenderLimits.cfg"), "[General]\nLoaded area = 2\n");
    Plugin = new Plugin();
    Plugin.Awake();
    LoadedFile = File.ReadAllText(Plugin.Config.ConfigFilePath);
    LoadedDistance = GraphicsSettingsManager.GetSimulationDistance();
    // Only the reload test lets the watcher see the file, so that no reload races another test.
    Watcher.Filter = "none";
  }

  public static FileSystemWatcher Watcher => (FileSystemWatcher)typeof(Plugin)
    .GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Plugin)!;

  public static void Set<T>(string section, string key, T value) =>
    Plugin.Config.Bind(section, key, value, "").Value = value;

  // Fresh game objects and the default settings; a server is dedicated.
  public static ZNet Start(bool server, string world = "")
  {
    ZNet.instance = null;
    Set("General", "Loaded area", 3);
    Set("General", "Generated area", 4);
    Set("General", "Active area", 1);
    Set("General", "Classic shape", true);
    Set("Server", "Maximum generated area", 10);
    Set("Server", "Allow force active", true);
    Set("Server", "Maximum force active", 10);
    ZoneSystem.instance = new ZoneSystem();
    ZDOMan.instance = new ZDOMan();
    ZNetScene.instance = new ZNetScene();
    var net = new ZNet { m_isServer = server, m_isDedicated = server, m_worldName = world };
    net.Start();
    return net;
  }

  // Connects a peer and returns the connection's far end, which the test plays.
  public static ZRpc Connect(ZNet net, out ZNetPeer peer)
  {
    var other = new ZRpc();
    peer = new ZNetPeer { m_rpc = new ZRpc { m_other = other } };
    other.m_other = peer.m_rpc;
    net.m_peers.Add(peer);
    return other;
  }

  public static void PeerInfo(ZNet net, ZNetPeer peer, long uid) =>
    net.RPC_PeerInfo(peer.m_rpc, Package(package => package.Write(uid)));

  public static ZRpc Client(ZNet server, long uid, out ZNetPeer peer)
  {
    var other = Connect(server, out peer);
    PeerInfo(server, peer, uid);
    return other;
  }

  // A package as it arrives: written, then read from its start.
  public static ZPackage Package(Action<ZPackage> write)
  {
    var package = new ZPackage();
    write(package);
    return new ZPackage(package.GetArray());
  }

  public static List<T> Receive<T>(ZRpc other, string name)
  {
    var received = new List<T>();
    other.Register<T>(name, (_, parameter) => received.Add(parameter));
    return received;
  }

  public static void Request(ZRpc client, SimulationDistance distance, int? active = null) =>
    client.Invoke(RequestValid, Package(package =>
    {
      distance.Serialize(ref package);
      if (active is { } area) package.Write(area);
    }));

  public static void ForceActive(ZRpc client, int count, params Vector2s[] zones) =>
    client.Invoke(ForceZones.RPC_FORCE_ACTIVE, Package(package =>
    {
      package.Write(count);
      foreach (var zone in zones) package.Write(zone);
    }));

  public static SimulationDistance Read(ZPackage package) => SimulationDistance.Deserialize(ref package);

  public static Vector3 At(int x, int y) => new(x * 64, 0, y * 64);
}
