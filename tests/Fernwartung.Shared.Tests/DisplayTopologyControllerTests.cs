/*
 * Checks DisplayTopologyController's input handling: TryApply rejects a zero value and a
 * combination of two topology flags, and Describe maps each of the four named topologies to its
 * German label and any other value to unbekannt with the number.
 */
namespace Fernwartung.Shared.Tests;

public class DisplayTopologyControllerTests
{
    [Fact]
    public void TryApply_RefusesZeroAndCombinedFlagsWithoutALogLine()
    {
        var log = new List<string>();

        // Both refusals return false and add nothing to the log.
        Assert.False(DisplayTopologyController.TryApply(0, log.Add));
        Assert.False(DisplayTopologyController.TryApply(
            DisplayTopologyController.TopologyClone | DisplayTopologyController.TopologyExtend, log.Add));
        Assert.Empty(log);
    }

    [Fact]
    public void Describe_NamesEachTopologyAndAnUnknownOne()
    {
        Assert.Equal("nur interner Bildschirm", DisplayTopologyController.Describe(DisplayTopologyController.TopologyInternal));
        Assert.Equal("duplizieren", DisplayTopologyController.Describe(DisplayTopologyController.TopologyClone));
        Assert.Equal("erweitern", DisplayTopologyController.Describe(DisplayTopologyController.TopologyExtend));
        Assert.Equal("nur zweiter Bildschirm", DisplayTopologyController.Describe(DisplayTopologyController.TopologyExternal));
        Assert.Equal("unbekannt (6)", DisplayTopologyController.Describe(6));
    }
}
