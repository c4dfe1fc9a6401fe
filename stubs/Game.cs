// Stand-in for the game's own assembly, which no registry serves: the members that RenderLimits
// patches and calls, and the few that its host needs to play the game (flags, a world, peers,
// positions, objects). Each body does the small real work that its name says.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class GraphicsSettingsManager
{
  public static SimulationDistance GetSimulationDistance() => SimulationDistance.OriginalDistance;

  public static void ApplyQualitySettings() { }
}

public struct SimulationDistance(int near, int far, bool isClassic)
{
  public static readonly SimulationDistance OriginalDistance = new(3, 1, true);
  public int NearSimulationDistance = near;
  public int FarSimulationDistance = far;
  public bool IsClassic = isClassic;

  public void Serialize(ref ZPackage package)
  {
    package.Write(NearSimulationDistance);
    package.Write(FarSimulationDistance);
    package.Write(IsClassic);
  }

  public static SimulationDistance Deserialize(ref ZPackage package) =>
    new(package.ReadInt(), package.ReadInt(), package.ReadBool());
}

public struct Vector2s(int x, int y)
{
  public short x = (short)x;
  public short y = (short)y;
}

public class ZPackage
{
  private readonly MemoryStream stream = new();
  private readonly BinaryWriter writer;
  private readonly BinaryReader reader;

  public ZPackage()
  {
    writer = new BinaryWriter(stream);
    reader = new BinaryReader(stream);
  }

  public ZPackage(byte[] data) : this()
  {
    stream.Write(data);
    stream.Position = 0;
  }

  public void Write(int value) => writer.Write(value);
  public void Write(long value) => writer.Write(value);
  public void Write(bool value) => writer.Write(value);

  public void Write(Vector2s value)
  {
    writer.Write(value.x);
    writer.Write(value.y);
  }

  public int ReadInt() => reader.ReadInt32();
  public long ReadLong() => reader.ReadInt64();
  public bool ReadBool() => reader.ReadBoolean();
  public Vector2s ReadVector2s() => new(reader.ReadInt16(), reader.ReadInt16());
  public int GetPos() => (int)stream.Position;
  public int Size() => (int)stream.Length;
  public byte[] GetArray() => stream.ToArray();
}

public class ZRpc
{
  private readonly Dictionary<string, Action<ZRpc, object>> handlers = new();
  public ZRpc m_other;

  public void Register<T>(string name, Action<ZRpc, T> handler) =>
    handlers[name] = (rpc, parameter) => handler(rpc, (T)parameter);

  public void Invoke(string name, params object[] parameters)
  {
    if (m_other == null || !m_other.handlers.TryGetValue(name, out var handler)) return;
    // Calls the other end's handler at once, on the same thread, with only the first parameter;
    // the game's ZRpc serializes all parameters and sends them over its connection.
    handler(m_other, parameters[0] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[0]);
  }
}

public class ZNetPeer
{
  public long m_uid;
  public ZRpc m_rpc;
  public SimulationDistance m_simulationDistance;
  public Vector3 m_refPos;
}

public class ZNet : MonoBehaviour
{
  public static ZNet instance;
  public bool m_isServer;
  public bool m_isDedicated;
  public string m_worldName;
  public Vector3 m_referencePosition;
  public List<ZNetPeer> m_peers = new();
  public SimulationDistance m_simulationDistance = SimulationDistance.OriginalDistance;

  public bool IsServer() => m_isServer;
  public bool IsDedicated() => m_isDedicated;
  public string GetWorldName() => m_worldName;
  public Vector3 GetReferencePosition() => m_referencePosition;
  public List<ZNetPeer> GetPeers() => m_peers;
  public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);
  public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
  public ZRpc GetServerRPC() => m_isServer || m_peers.Count == 0 ? null : m_peers[0].m_rpc;
  public void Start() => instance = this;

  public void ApplySimulationDistance(SimulationDistance distance)
  {
    m_simulationDistance = distance;
    ZoneSystem.instance.m_simulationDistance = distance;
  }

  public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
  public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

  public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
  {
    GetPeer(rpc).m_uid = pkg.ReadLong();
    if (m_isServer) rpc.Register<ZPackage>("RPC_RequestValidSimulationDistance", RPC_RequestValidSimulationDistance);
    else rpc.Register<ZPackage>("RPC_ValidatedSimulationDistance", RPC_ValidatedSimulationDistance);
  }

  public void SimulationDistanceServerHandshake() { }

  public void RPC_ValidatedSimulationDistance(ZRpc rpc, ZPackage pkg) { }

  public void RPC_RequestValidSimulationDistance(ZRpc rpc, ZPackage pkg) { }
}

public class ZoneSystem : MonoBehaviour
{
  public record struct SectorIndex(Vector2s Zone);

  public static ZoneSystem instance;
  public int m_zoneSize = 64;
  public SimulationDistance m_simulationDistance = SimulationDistance.OriginalDistance;
  public HashSet<Vector2s> m_zones = new();
  public HashSet<Vector2s> m_ghostZones = new();

  public static Vector2s GetZone(Vector3 point) =>
    new((int)MathF.Floor((point.x + 32) / 64), (int)MathF.Floor((point.z + 32) / 64));

  // Every zone within area zones of the centre, as a square.
  internal static IEnumerable<Vector2s> Around(Vector2s centre, int area)
  {
    for (var x = -area; x <= area; ++x)
    for (var y = -area; y <= area; ++y)
      yield return new Vector2s(centre.x + x, centre.y + y);
  }

  public bool IsZoneLoaded(Vector2s zone) => m_zones.Contains(zone);
  public bool PokeLocalZone(Vector2s zone) => m_zones.Add(zone);

  public bool CreateLocalZones(Vector3 point)
  {
    foreach (var zone in Around(GetZone(point), m_simulationDistance.NearSimulationDistance - 1))
      if (PokeLocalZone(zone)) return true;
    return false;
  }

  public void CreateGhostZones(Vector3 point)
  {
    var area = m_simulationDistance.NearSimulationDistance + m_simulationDistance.FarSimulationDistance - 1;
    foreach (var zone in Around(GetZone(point), area))
      if (!IsZoneLoaded(zone)) m_ghostZones.Add(zone);
  }
}

public class ZDO
{
  public Vector3 m_position;
  public long m_owner;

  public long GetOwner() => m_owner;
  public void SetOwner(long uid) => m_owner = uid;
  public Vector3 GetPosition() => m_position;
}

public class ZDOMan
{
  public class ZDOPeer
  {
    public ZNetPeer m_peer;
    public HashSet<ZDO> m_zdos = new();

    public void ZDOSectorInvalidated(ZDO zdo)
    {
      if (!ZNetScene.PointInsideActiveArea(zdo.m_position, m_peer.m_refPos)) m_zdos.Remove(zdo);
    }
  }

  public static ZDOMan instance;
  public List<ZDO> m_objects = new();
  public HashSet<ZoneSystem.SectorIndex> m_visitedSectorIndices = new();

  public void FindObjects(Vector2s zone, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
  {
    if (visited.Add(new ZoneSystem.SectorIndex(zone)))
      objects.AddRange(m_objects.FindAll(zdo => ZoneSystem.GetZone(zdo.m_position).Equals(zone)));
  }

  public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects)
  {
    m_visitedSectorIndices.Clear();
    foreach (var zone in ZoneSystem.Around(sector, area)) FindObjects(zone, sectorObjects, m_visitedSectorIndices);
  }

  public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync) => FindSectorObjects(ZoneSystem.GetZone(peer.m_peer.m_refPos),
    ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance - 1, toSync);

  public bool IsInPeerActiveArea(Vector3 pos, long uid) =>
    ZNetScene.PointInsideActiveArea(pos, ZNet.instance.GetPeer(uid).m_refPos);

  public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
  {
    foreach (var zdo in m_objects)
    {
      var inside = ZNetScene.PointInsideActiveArea(zdo.m_position, refPosition);
      if (inside && zdo.m_owner == 0) zdo.SetOwner(uid);
      else if (!inside && zdo.m_owner == uid) zdo.SetOwner(0);
    }
  }
}

public class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance;
  public List<ZDO> m_instances = new();

  public static bool PointInsideActiveArea(Vector3 point, Vector3 refPoint)
  {
    Vector2s zone = ZoneSystem.GetZone(point), centre = ZoneSystem.GetZone(refPoint);
    return Math.Max(Math.Abs(zone.x - centre.x), Math.Abs(zone.y - centre.y)) < 1.5f;
  }

  public void CreateObjects(List<ZDO> currentNearObjects) => m_instances.AddRange(currentNearObjects);
}

public class SpawnArea : MonoBehaviour
{
  public float m_triggerDistance;
  public bool UpdateSpawn() => Vector3.Distance(ZNet.instance.GetReferencePosition(), transform.position) < m_triggerDistance;
}

public class CreatureSpawner : MonoBehaviour
{
  public float m_triggerDistance;
  public bool UpdateSpawner() => Vector3.Distance(ZNet.instance.GetReferencePosition(), transform.position) < m_triggerDistance;
}
