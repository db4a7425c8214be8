using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Xunit.Sdk;

namespace ModGuard.Tests;

/// <summary>
/// The stand-in game as a user starts it: its own process in a new game folder, with Mod Guard
/// under BepInEx/plugins.
/// </summary>
internal sealed class GameProcess : IDisposable
{
    private readonly string _folder;
    private readonly Process _process = new();
    private readonly List<string> _lines = new();

    /// <param name="withSamples">Also puts this assembly, with the sample plugins below, in the plugins folder.</param>
    /// <param name="configFiles">Paths under BepInEx/config with their text.</param>
    internal GameProcess(bool withSamples, (string Path, string Text)[] configFiles, params string[] args)
    {
        _folder = Path.Combine(Path.GetTempPath(), "modguard-" + Guid.NewGuid().ToString("N"));
        string plugins = Path.Combine(_folder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        Directory.CreateDirectory(Path.Combine(_folder, "BepInEx", "config", "elralix.ModGuard"));
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "ModGuard.dll"));
        if (withSamples)
        {
            File.Copy(typeof(SamplePlugin).Assembly.Location, Path.Combine(plugins, "ModGuard.Tests.dll"));
        }
        foreach (var (path, text) in configFiles)
        {
            File.WriteAllText(ConfigPath(path), text);
        }

        _process.StartInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardInput = true };
        _process.StartInfo.ArgumentList.Add(typeof(ZNet).Assembly.Location);
        args.ToList().ForEach(_process.StartInfo.ArgumentList.Add);
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_lines)
            {
                _lines.Add(e.Data ?? "");
                Monitor.PulseAll(_lines);
            }
        };
        _process.Start();
        _process.BeginOutputReadLine();
    }

    internal string ConfigPath(string path) => Path.Combine(_folder, "BepInEx", "config", path);

    internal int Count(string text)
    {
        lock (_lines)
        {
            return _lines.Count(l => l.Contains(text));
        }
    }

    /// <summary>
    /// Waits for the count-th line that holds the text, and returns it.
    /// </summary>
    internal string WaitFor(string text, int count = 1)
    {
        var clock = Stopwatch.StartNew();
        lock (_lines)
        {
            while (Count(text) < count)
            {
                if (clock.Elapsed.TotalSeconds > 20)
                {
                    throw new XunitException($"no \"{text}\" in:\n{string.Join("\n", _lines)}");
                }
                Monitor.Wait(_lines, 100);
            }
            return _lines.Where(l => l.Contains(text)).ElementAt(count - 1);
        }
    }

    internal void Send(string line) => _process.StandardInput.WriteLine(line);

    internal bool WaitForExit() => _process.WaitForExit(10000);

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_folder, true);
    }
}

// Plugins that the stand-in loader finds beside Mod Guard, declared out of GUID order.
[BepInPlugin("z.sample", "Zed", "2.0")]
public sealed class LastSamplePlugin : BaseUnityPlugin
{
}

[BepInPlugin("a.sample", "Sample", "1.2.3")]
public sealed class SamplePlugin : BaseUnityPlugin
{
}
