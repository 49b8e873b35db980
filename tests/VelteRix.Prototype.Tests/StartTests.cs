namespace VelteRix.Prototype.Tests;

public class StartTests
{
    [Fact]
    public void ResidentProgramBootsToItsMessagePumpAndExitsOnActionExitFromASecondStart()
    {
        using var run = new ProgramRun();
        var resident = run.Start();
        for (int i = 0; i < 120 && !run.ReadBootLog().Contains("Entering message pump"); i++) Thread.Sleep(250);
        Assert.Contains("Entering message pump", run.ReadBootLog());

        var second = run.Run(30000, "--action", "exit");
        Assert.Equal(0, second.ExitCode);
        var first = run.Wait(resident, 30000);
        Assert.Equal(0, first.ExitCode);
        Assert.Contains("Message pump exited.", run.ReadBootLog());
        Assert.Contains("Cleanup finished.", run.ReadBootLog());
    }
}
