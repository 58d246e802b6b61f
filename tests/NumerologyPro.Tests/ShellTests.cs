using NumerologyPro.Presentation.Navigation;

namespace NumerologyPro.Tests;

[Collection("shell")]
public class ShellTests
{
    [Fact]
    public void Start_OpensTheTrialWithSampleChart()
    {
        using var h = new ShellHarness();
        var shell = h.Shell;
        Assert.True(shell.IsTrial);
        Assert.False(shell.IsActivated);
        Assert.Equal(4, shell.NavItems.Count);
        Assert.NotNull(shell.LastChart);
    }
}
