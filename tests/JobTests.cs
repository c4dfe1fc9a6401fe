using System.IO;
using Xunit;
using static RenderLimits.Tests.Host;

namespace RenderLimits.Tests;

public class JobTests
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
    Assert.Equal(new SimulationDistance(2, 2, true), LoadedDistance);
  }
}
