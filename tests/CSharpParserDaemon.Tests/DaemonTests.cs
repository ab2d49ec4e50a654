/*
 * Each test starts its own daemon process through the Daemon helper, writes commands to it one
 * line at a time and reads replies until a line that ends the reply, such as "OK", "Finished",
 * "Cancelled", an "Error: " line or the empty line after a project list. Disposing a daemon waits
 * five seconds for it to exit and then kills it.
 */
namespace CSharpParserDaemon.Tests;

public class DaemonTests
{
    [Fact]
    public void Starts_only_with_the_sdk_folder_and_quits()
    {
        // An empty argument array leaves the Daemon setting as the only argument, so the process
        // starts without the SDK folder; the inner using disposes it before the second daemon
        // starts.
        using (var bare = new Daemon([]))
        {
            Assert.Equal("Error: C# daemon requires at least one parameter", bare.ReadLine());
        }

        using var daemon = new Daemon();
        Assert.Equal("Started", daemon.ReadLine());
        daemon.Send("Quit");
        Assert.Equal("OK", daemon.ReadLine());
    }

    [Fact]
    public void Opens_lists_reopens_and_closes_a_solution()
    {
        using var daemon = new Daemon();
        daemon.ReadUntil(line => line == "Started");
        // Each project line is "name;name;folder", and the list ends with an empty line, which is
        // also what ReadUntil stops on.
        string[] projects = [$"App;App;{Path.GetDirectoryName(Daemon.Sample)}/App", $"Core;Core;{Path.GetDirectoryName(Daemon.Sample)}/Core", ""];

        daemon.Send("OpenSolution", Daemon.Sample);
        // The predicate also stops on an Error line, so a failed open ends the read with a visible
        // mismatch instead of waiting for the one-minute ReadLine timeout.
        Assert.Equal(["Started", "Finished", ..projects], daemon.ReadUntil(line => line == "" || line.StartsWith("Error")));
        daemon.Send("ListProjects");
        Assert.Equal(["OK", ..projects], daemon.ReadUntil(line => line == ""));
        // The path already loaded replies at once, with the same project list.
        daemon.Send("OpenSolution", Daemon.Sample);
        Assert.Equal(["Started", "Finished", ..projects], daemon.ReadUntil(line => line == "" || line.StartsWith("Error")));

        // "ParseProjects", "Core" and "" make up one command whose project list the empty line
        // ends, so these six lines expect four replies.
        daemon.Send("CloseSolution", "ListProjects", "ParseProjects", "Core", "", "Quit");
        Assert.Equal(["OK", "Error: no solution has been opened", "Error: no solution has been opened", "OK"], Enumerable.Range(0, 4).Select(_ => daemon.ReadLine()));
    }

    [Fact]
    public void Errors_are_replied_on_one_line_and_the_daemon_goes_on()
    {
        using var daemon = new Daemon();
        daemon.ReadUntil(line => line == "Started");
        daemon.Send("OpenSolution", "/nonexistent/Missing.sln");
        Assert.Equal(["Started", "Error: Solution file not found: '/nonexistent/Missing.sln'"], daemon.ReadUntil(line => line.StartsWith("Error")));

        daemon.Send("OpenSolution", Daemon.Sample);
        daemon.ReadUntil(line => line == "");
        // The empty line right after ParseProjects gives an empty project list, which is refused
        // without a "Started" line.
        daemon.Send("ParseProjects", "", "Quit");
        Assert.Equal(["Error: expected list of projects to parse was empty", "OK"], daemon.ReadUntil(line => line == "OK"));
    }

    [Fact]
    public void A_reload_that_fails_after_a_parse_leaves_the_next_parse_running()
    {
        // A solution file of the test's own, deleted once loaded, so each reload after a parse fails.
        var solution = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Gone.slnx");
        // The solution names only the sample's Core project, by its absolute path, so the project
        // itself survives the deletion below.
        File.WriteAllText(solution, $"<Solution><Project Path=\"{Path.GetDirectoryName(Daemon.Sample)}/Core/Core.csproj\" /></Solution>");
        using var daemon = new Daemon();
        daemon.ReadUntil(line => line == "Started");
        daemon.Send("OpenSolution", solution);
        daemon.ReadUntil(line => line == "" || line.StartsWith("Error"));
        Directory.Delete(Path.GetDirectoryName(solution), true);

        daemon.Send("ParseProjects", "Core", "");
        // [^1] is the line that ended the read, so an Error or Cancelled reply fails the assertion
        // with that line.
        Assert.Equal("Finished", daemon.ReadUntil(line => line is "Finished" or "Cancelled" || line.StartsWith("Error"))[^1]);
        daemon.Send("ParseProjects", "Core", "");
        Assert.Equal("Finished", daemon.ReadUntil(line => line is "Finished" or "Cancelled" || line.StartsWith("Error"))[^1]);
        daemon.Send("Quit");
        Assert.Equal("OK", daemon.ReadLine());
    }

    [Fact]
    public void Cancel_makes_the_running_task_reply_Cancelled()
    {
        using var daemon = new Daemon();
        daemon.ReadUntil(line => line == "Started");
        // Cancel follows the path at once, so it reaches the daemon while the open is still
        // running.
        daemon.Send("OpenSolution", Daemon.Sample, "Cancel");
        Assert.Equal(["Started", "Cancelled"], daemon.ReadUntil(line => line is "Cancelled" or "" || line.StartsWith("Error")));

        daemon.Send("OpenSolution", Daemon.Sample);
        daemon.ReadUntil(line => line == "");
        daemon.Send("ParseProjects", "Core", "", "Cancel");
        // Progress lines are dropped because how many arrive before the cancel varies.
        Assert.Equal(["Started", "Cancelled"], daemon.ReadUntil(line => line is "Cancelled" or "Finished" || line.StartsWith("Error")).Where(line => !line.StartsWith("Progress")));
        daemon.Send("Quit");
        Assert.Equal("OK", daemon.ReadLine());
    }
}
