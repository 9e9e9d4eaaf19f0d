/*
 * Checks where ProcessResult's flags turn on: warning from 5% CPU or 500 MB RAM, critical from 15%
 * or 1500 MB. Either measure alone is enough to set a flag.
 */
using Xunit;

namespace GalvaZa.Tests;

public class ProcessResultTests
{
    [Theory]
    [InlineData(4.99, 499.9, false, false)]
    [InlineData(5.0, 0, true, false)]
    [InlineData(0, 500, true, false)]
    [InlineData(14.99, 1499.9, true, false)]
    [InlineData(15.0, 0, true, true)]
    [InlineData(0, 1500, true, true)]
    public void Flags_TurnOnAtTheirLimits(double cpuPct, double ramMb, bool warning, bool critical)
    {
        var process = new ProcessResult { CpuPct = cpuPct, RamMb = ramMb };

        Assert.Equal((warning, critical), (process.IsWarning, process.IsCritical));
    }
}
