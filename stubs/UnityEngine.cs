// Stand-in for Unity's UnityEngine assembly, which no registry serves: only the members that
// RenderLimits, its example and its tests use.
using System;

namespace UnityEngine
{
  public class Object
  {
    public static implicit operator bool(Object o) => o is not null;
  }

  public class Component : Object
  {
    public Transform transform = new();
  }

  public class MonoBehaviour : Component
  {
  }

  public class Transform
  {
    public Vector3 position;
  }

  public struct Vector3(float x, float y, float z)
  {
    public float x = x;
    public float y = y;
    public float z = z;

    public static float Distance(Vector3 a, Vector3 b) =>
      MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
  }
}
