/*
 * Runs the example host end to end: each test copies the built host, the plug-in and optionally
 * the template into a temp folder, runs it under mono, and checks the exit code, both output
 * streams and the proxy dll on disk. Expected output is one line per call, in the host's call
 * order, each line being the call name followed by a shared value suffix. The tests cover the
 * first build, reuse of an existing dll, a rebuild when the template is newer, and failures from a
 * bad template, a missing template or a corrupt dll.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each run is a new mono process in a fresh folder, since the static constructor runs once per process.
public class ProxyTests
{
    /// <summary>
    /// Four levels up from the test output folder, into the example's Debug net48 build, which must
    /// already be built.
    /// </summary>
    static readonly string ExampleOutput = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin/Debug/net48"));
    const string Values = " Eurobord_V2021 d8b00dd4b6a540bd92d0195e10b985d5 13.0.1361.0";
    static readonly string[] Calls = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };

    static string NewFolder(bool withTemplate)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in new[] { "Example.exe", "Eurobord_V2021.dll", "ProxyDllTemplate.tpl" })
            if (withTemplate || file != "ProxyDllTemplate.tpl")
                File.Copy(Path.Combine(ExampleOutput, file), Path.Combine(folder, file));
        return folder;
    }

    static (int Exit, string Out, string Err) Run(string folder)
    {
        var start = new ProcessStartInfo("mono", "Example.exe") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read, so neither full
        // pipe can block the child.
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    /// <summary>
    /// With Values this gives "GetLogicalNames Eurobord_V2021 …\n" followed by the same suffix for
    /// the other three calls.
    /// </summary>
    static string Expected(string values) => string.Join("", Array.ConvertAll(Calls, call => call + values + "\n"));

    static string ProxyDll(string folder) => Path.Combine(folder, "d8b00dd4b6a540bd92d0195e10b985d5_Proxy.dll");

    [Fact]
    public void FirstUseCompilesTheTemplateWithTheValuesFilledIn()
    {
        string folder = NewFolder(true);
        var run = Run(folder);
        Assert.Equal(0, run.Exit);
        Assert.Equal(Expected(Values), run.Out);
        Assert.True(File.Exists(ProxyDll(folder)));
    }

    [Fact]
    public void LaterUseKeepsTheDllUnlessTheTemplateIsNewer()
    {
        string folder = NewFolder(true);
        Run(folder);
        DateTime built = File.GetLastWriteTimeUtc(ProxyDll(folder));
        Assert.Equal(Expected(Values), Run(folder).Out);
        Assert.Equal(built, File.GetLastWriteTimeUtc(ProxyDll(folder)));

        string template = Path.Combine(folder, "ProxyDllTemplate.tpl");
        string source = File.ReadAllText(template);
        // The run after this deletion still succeeds, so an existing dll is used without the
        // template.
        File.Delete(template);
        Assert.Equal(Expected(Values), Run(folder).Out);

        // Puts " rebuilt" before the values in the template's output, and dates the template after
        // the dll so it counts as newer.
        File.WriteAllText(template, source.Replace("call + \" %", "call + \" rebuilt %"));
        File.SetLastWriteTimeUtc(template, built.AddMinutes(1));
        Assert.Equal(Expected(" rebuilt" + Values), Run(folder).Out);
    }

    [Fact]
    public void ABrokenOrMissingTemplateOrABrokenProxyFailsTheStaticConstructor()
    {
        string folder = NewFolder(false);
        File.WriteAllText(Path.Combine(folder, "ProxyDllTemplate.tpl"), "not C#");
        var run = Run(folder);
        Assert.NotEqual(0, run.Exit);
        Assert.Contains("Failed to compile assembly from source!", run.Err);
        Assert.Contains("error CS", run.Err);
        Assert.False(File.Exists(ProxyDll(folder)));

        // A folder with no template at all, so the error names the file.
        run = Run(NewFolder(false));
        Assert.NotEqual(0, run.Exit);
        Assert.Contains("ProxyDllTemplate.tpl", run.Err);

        folder = NewFolder(false);
        // The dll file exists but is not a valid image, so loading is attempted and fails.
        File.WriteAllText(ProxyDll(folder), "not a dll");
        run = Run(folder);
        Assert.NotEqual(0, run.Exit);
        Assert.Contains("Failed to load proxy dll", run.Err);
        Assert.Contains("BadImageFormatException", run.Err);
    }
}
