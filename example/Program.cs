// Plays the host: loads the mod as the mod loader would, starts a dedicated server and connects one
// client by hand. Edit BepInEx/config/RenderLimits.cfg and run it again to see the change.
using System;
using RenderLimits;

// Runs the mod end to end in one process. The plugin loads its config, the game singletons are
// created and a dedicated server starts. A client wired straight to that server then sends peer
// info, a simulation distance request with an active area, and a force-active request, and each
// answer is printed.
new Plugin().Awake();
ZoneSystem.instance = new ZoneSystem();
ZDOMan.instance = new ZDOMan();
ZNetScene.instance = new ZNetScene();
var server = new ZNet { m_isServer = true, m_isDedicated = true, m_worldName = "MyWorld" };
server.Start();
Console.WriteLine($"Server applied: {Show(server.m_simulationDistance)}");

// The two ends point at each other, so an Invoke on the client runs the handler registered on
// toClient, and replies reach the client's handlers.
var client = new ZRpc();
var toClient = new ZRpc { m_other = client };
client.m_other = toClient;
server.m_peers.Add(new ZNetPeer { m_rpc = toClient });
toClient.Register<ZPackage>("PeerInfo", server.RPC_PeerInfo);
client.Register<ZPackage>("RPC_ValidatedSimulationDistance",
  (_, package) => Console.WriteLine($"Client asked for 8 + 8, told: {Show(SimulationDistance.Deserialize(ref package))}"));
client.Register<bool>(ForceZones.RPC_FORCE_ACTIVE_REPLY, (_, accepted) => Console.WriteLine($"Zone 0,0 forced: {accepted}"));

// The uid 42 sent as peer info is the one that GetPeer looks up below.
var package = new ZPackage();
package.Write(42L);
client.Invoke("PeerInfo", package);
package = new ZPackage();
new SimulationDistance(8, 8, true).Serialize(ref package);
package.Write(3);
client.Invoke("RPC_RequestValidSimulationDistance", package);
Console.WriteLine($"Client's active area (asked for 3): {PeerActive.Active(server.GetPeer(42))}");
package = new ZPackage();
package.Write(1);
package.Write(new Vector2s(0, 0));
client.Invoke(ForceZones.RPC_FORCE_ACTIVE, package);

static string Show(SimulationDistance distance) =>
  $"loaded {distance.NearSimulationDistance} + ghost {distance.FarSimulationDistance}" + (distance.IsClassic ? "" : ", round");
