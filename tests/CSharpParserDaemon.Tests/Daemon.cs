using System.Diagnostics;
using System.Reflection;

namespace CSharpParserDaemon.Tests;

/// <summary>
/// The daemon as a user runs it: its own process, commands written to standard input, replies read
/// from standard output.
/// </summary>
public sealed class Daemon : IDisposable
{
    private static readonly Lazy<string> SampleFolder = new(RestoreSample);
    private readonly Process _process;

    /// <summary>The sample solution, restored once so that MSBuild can load it.</summary>
    public static string Sample => Path.GetFullPath(Path.Combine(SampleFolder.Value, "Sample.slnx"));

    /// <summary>Started with the folder of the SDK that runs it, as the README says.</summary>
    public Daemon() : this(SdkFolder())
    {
    }

    public Daemon(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Setting("Daemon"));
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        _process = Process.Start(start);
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines)
        {
            _process.StandardInput.WriteLine(line);
        }
        _process.StandardInput.Flush();
    }

    public string ReadLine()
    {
        return _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromMinutes(1)).Result;
    }

    /// <summary>Reads lines up to and with the first that matches.</summary>
    public List<string> ReadUntil(Func<string, bool> last)
    {
        var lines = new List<string>();
        do
        {
            lines.Add(ReadLine() ?? throw new EndOfStreamException(string.Join('\n', lines)));
        } while (!last(lines[^1]));
        return lines;
    }

    public void Dispose()
    {
        if (!_process.WaitForExit(TimeSpan.FromSeconds(5)))
        {
            _process.Kill(true);
        }
        _process.Dispose();
    }

    private static string Setting(string name)
    {
        return typeof(Daemon).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value;
    }

    /// <summary>`dotnet --list-sdks` prints "version [parent folder]"; the newest comes last.</summary>
    private static string SdkFolder()
    {
        var line = Run("--list-sdks").Trim().Split('\n')[^1];
        var version = line[..line.IndexOf(' ')];
        return Path.Combine(line[(line.IndexOf('[') + 1)..line.LastIndexOf(']')], version);
    }

    private static string RestoreSample()
    {
        var folder = Setting("Sample");
        Run("restore", Path.Combine(folder, "Sample.slnx"));
        return folder;
    }

    private static string Run(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("dotnet", arguments) { RedirectStandardOutput = true });
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }
}
