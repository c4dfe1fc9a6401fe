/*
 * Server-side state per peer; RequestedActive stays 1 until the peer sends a value.
 */
using System.Collections.Generic;

namespace RenderLimits;

public class PeerData
{
  public SimulationDistance? Requested;
  public int RequestedActive = 1;
  public HashSet<Vector2s> Zones = new();
}
