using System.Diagnostics;
using Xunit;

namespace RestoreAssetDevices.Tests;

public class ProgramTests
{
    static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "RestoreAssetDevices.csproj")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>Runs the built program under mono, as its users start it; returns its exit code and output.</summary>
    static (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "src", "bin", "Debug", "net48", "RestoreAssetDevices.exe"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void RefusesToStartWithoutAnInstanceName()
    {
        var (code, output) = Run();
        Assert.NotEqual(0, code);
        Assert.Contains("Missing database instance name.", output);
    }
}
