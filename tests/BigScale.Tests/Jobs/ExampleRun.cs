using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>
/// Runs the example, which loads the plug-in as the loader does, in its own process with a script
/// of player actions on stdin, so Harmony patches and statics stay apart between tests.
/// </summary>
internal sealed class ExampleRun
{
    private ExampleRun(string game, string output)
    {
        Game = game;
        Output = output;
    }

    internal string Game { get; }

    internal string Output { get; }

    internal string ConfigPath => Path.Combine(Game, "BepInEx", "config", "obbenex.bigscale.cfg");

    internal string Config => File.ReadAllText(ConfigPath);

    /// <summary>A fresh game folder, for a test that writes a config file before the start.</summary>
    internal static string NewGame()
    {
        string game = Path.Combine(Path.GetTempPath(), "bigscale-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        return game;
    }

    internal static ExampleRun Start(string script, params string[] options) => In(NewGame(), script, options);

    internal static ExampleRun In(string game, string script, params string[] options) =>
        Run(game, null, script, options);

    /// <summary>A run on a stand-in GPU with limits (the bridge's BIGSCALE_STANDIN_DEVICE).</summary>
    internal static ExampleRun OnDevice(string device, string script, params string[] options) =>
        Run(NewGame(), device, script, options);

    private static ExampleRun Run(string game, string? device, string script, string[] options)
    {
        // The test assembly sits in <repo>/tests/BigScale.Tests/bin/<configuration>/<framework>.
        var build = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string repo = build.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        string example = Path.Combine(repo, "example", "bin", build.Parent.Name, build.Name, "BigScale.Example.dll");
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (device != null)
        {
            start.Environment["BIGSCALE_STANDIN_DEVICE"] = device;
        }
        foreach (string argument in new[] { example, "--game", game }.Concat(options))
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(script.Replace("; ", "\n") + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the example did not finish");
        return new ExampleRun(game, output + error.Result);
    }

    /// <summary>The lines of the output that contain <paramref name="text"/>.</summary>
    internal string[] Lines(string text) =>
        Output.Split('\n').Where(line => line.Contains(text, StringComparison.Ordinal)).ToArray();

    internal int Count(string pattern) => Regex.Matches(Output, pattern).Count;
}
