/*
 * Turns the configured area sizes into the simulation distance this instance uses and shares it.
 * Update clamps the settings into Current and then either applies it (server) or sends it for
 * validation (client). During Reload, Update calls only mark a change and run once afterwards.
 * Limit clamps a peer's request against the configured maximum, and Min and Max combine two
 * distances field by field. MaxActive turns a near distance into the active-area size in zones.
 */
using System;
using BepInEx.Configuration;

namespace RenderLimits;

public static class LimitManager
{
  public static SimulationDistance Current = SimulationDistance.OriginalDistance;
  /// <summary>
  /// While set, Update only records that a change happened; Reload runs the single deferred Update.
  /// </summary>
  private static bool batching;
  private static bool changed;

  public static int RequestedActive => Math.Max(0, Configuration.ActiveArea);

  public static void Reload(ConfigFile config)
  {
    batching = true;
    try
    {
      // The finally clears batching even if the reload throws, though a throw then skips the
      // deferred Update.
      config.Reload();
    }
    finally
    {
      batching = false;
    }

    if (!changed) return;
    changed = false;
    Update();
  }

  public static void UpdateMaximum()
  {
    // Only a maximum change makes the server re-clamp every connected peer's stored request.
    maximumChanged = true;
    Update();
  }

  private static bool maximumChanged;

  public static void Update()
  {
    if (batching)
    {
      changed = true;
      return;
    }

    // Generated is clamped to 1..maximum, loaded to 1..generated, and the rest becomes far
    // distance: generated 10, loaded 4, maximum 8 gives loaded 4 and ghost 4.
    var generated = Math.Min(Math.Max(1, Configuration.GeneratedArea), Configuration.MaximumGeneratedArea);
    var loaded = Math.Min(Math.Max(1, Configuration.LoadedArea), generated);
    var ghost = generated - loaded;
    Current = new SimulationDistance(loaded, ghost, Configuration.ClassicShape);
    if (ZNet.instance) Sync(ZNet.instance);
    if (maximumChanged && ZNet.instance && ZNet.instance.IsServer()) PeerActive.Revalidate(ZNet.instance);
    // Cleared on clients too, so the flag never lingers into a later Update.
    maximumChanged = false;
  }

  public static void Sync(ZNet net)
  {
    // The server applies its value directly, while a client asks the server to validate it.
    if (net.IsServer()) net.ApplySimulationDistance(Current);
    else PeerActive.Send(net);
  }

  /// <summary>
  /// With maximum 8, near 10 and far 5 gives near 8 and far 0, while near 3 and far 9 gives near 3
  /// and far 5.
  /// </summary>
  public static SimulationDistance Limit(SimulationDistance requested)
  {
    var maximum = Configuration.MaximumGeneratedArea;
    var near = Math.Max(1, Math.Min(requested.NearSimulationDistance, maximum));
    var far = Math.Max(0, Math.Min(requested.FarSimulationDistance, maximum - near));
    return new SimulationDistance(near, far, requested.IsClassic);
  }

  public static SimulationDistance Min(SimulationDistance a, SimulationDistance b) =>
    new(Math.Min(a.NearSimulationDistance, b.NearSimulationDistance),
      Math.Min(a.FarSimulationDistance, b.FarSimulationDistance), a.IsClassic && b.IsClassic);

  public static SimulationDistance Max(SimulationDistance a, SimulationDistance b) =>
    new(Math.Max(a.NearSimulationDistance, b.NearSimulationDistance),
      Math.Max(a.FarSimulationDistance, b.FarSimulationDistance), a.IsClassic || b.IsClassic);

  /// <summary>
  /// Classic shape gives near − 1. Otherwise it finds the largest n with 2n² &lt; (near + 0.5)²:
  /// for near 3, 12.25 admits 8 but not 18, so the result is 2.
  /// </summary>
  public static int MaxActive(SimulationDistance distance)
  {
    var near = distance.NearSimulationDistance;
    if (near <= 1) return 0;
    if (distance.IsClassic) return near - 1;
    var radius = near + 0.5f;
    var active = 0;
    while (2 * (active + 1) * (active + 1) < radius * radius) ++active;
    return active;
  }
}
