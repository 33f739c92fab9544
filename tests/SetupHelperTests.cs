/*
 * Runs SetupHelper.exe from the test folder under mono and checks its exit code: 0 when no running
 * instance is found, 2 for an empty, unknown, zero or missing argument.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class SetupHelperTests
{
    private static int Run(string arguments)
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(SetupHelperTests).Assembly.Location), "SetupHelper.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void CheckAndCloseFindNoRunningInstance()
    {
        Assert.Equal(0, Run("--check"));
        Assert.Equal(0, Run("--close --directory /tmp"));
    }

    [Fact]
    public void BadArgumentsGiveTwo()
    {
        Assert.Equal(2, Run(""));
        Assert.Equal(2, Run("--check --verbose"));
        Assert.Equal(2, Run("--check --pid 0"));
        Assert.Equal(2, Run("--close --pid"));
    }
}
