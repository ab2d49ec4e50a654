/*
 * Runs a line-based command protocol over standard input and output that opens an MSBuild solution
 * with Roslyn, lists its C# projects and parses chosen projects into a model written as JSON. Run
 * reads one command per line; OpenSolution and ParseProjects hand long work to a background task,
 * while the other commands answer at once. A single CancellationTokenSource, guarded by a lock on
 * this object, marks that a task is running: each task claims it before it starts and releases it
 * at the end, and Cancel triggers whichever source is current. Replies go to standard output, and
 * diagnostics with E: or W: prefixes go to standard error.
 */
using Microsoft.Build.Locator;
using Microsoft.Build.Utilities;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using ZalvaNia.Persistence;
using System.Diagnostics;
using Task = System.Threading.Tasks.Task;

namespace ZalvaNia;

public class ParserDaemon
{
    /// <summary>
    /// Forwards MSBuild errors and warnings raised during a solution load to standard error,
    /// prefixed E: and W:.
    /// </summary>
    class StandardErrorLogger: Logger
    {
        public override void Initialize(Microsoft.Build.Framework.IEventSource eventSource)
        {
            eventSource.ErrorRaised += (_, evt) =>
            {
                Console.Error.WriteLine("E:" + evt.Message);
            };
            eventSource.WarningRaised += (_, evt) =>
            {
                Console.Error.WriteLine("W:" + evt.Message);
            };
        }
    }
    
    private const string Ok = "OK";
    private const string Error = "Error";
    private const string Started = "Started";
    private const string Finished = "Finished";
    private const string Progress = "Progress";
    private const string Cancelled = "Cancelled";
    private const string ModelData = "ModelData";

    private readonly MSBuildWorkspace _workspace;
    private Solution _solution;
    private CancellationTokenSource _tokenSource;
    private string _currentSolutionPath;

    /// <summary>
    /// Registers the given MSBuild installation before the workspace is created, and passes the
    /// flag as the string "True" or "False".
    /// </summary>
    public ParserDaemon(string msBuildPath, bool checkForSystemRuntimeDependency)
    {
        MSBuildLocator.RegisterMSBuildPath(msBuildPath);
        _workspace = MSBuildWorkspace.Create(new Dictionary<string, string>() { { "CheckForSystemRuntimeDependency",  checkForSystemRuntimeDependency.ToString() } });
        ReportWorkspaceFailures(_workspace);
    }

    public ParserDaemon()
    {
        MSBuildLocator.RegisterDefaults();
        _workspace = MSBuildWorkspace.Create();
        ReportWorkspaceFailures(_workspace);
    }

    private const string WorkspaceFailurePrefix = "E:Workspace: ";

    private static void ReportWorkspaceFailures(MSBuildWorkspace workspace)
    {
        workspace.RegisterWorkspaceFailedHandler(args =>
        {
            // Line breaks in the diagnostic are replaced so that each failure stays on one E:
            // line.
            Console.Error.WriteLine(WorkspaceFailurePrefix + args.Diagnostic.Kind + ": " + args.Diagnostic.Message.ReplaceLineEndings(" "));
        });
    }

    /// <summary>
    /// Polls in 1 ms steps until no task holds a token source, so the caller blocks until the
    /// running task calls DisableCancellation.
    /// </summary>
    private void EnableCancellation()
    {
        while (true)
        {
            // The check and the claim share the lock, so two tasks can't both claim a source, and
            // it pairs with the one in the Cancel command, so Cancel sees the old source or the new.
            lock (this)
            {
                if (_tokenSource == null)
                {
                    _tokenSource = new();
                    return;
                }
            }
            Task.Delay(1).Wait();
        }
    }

    private void DisableCancellation()
    {
        // This runs under the same lock, so a Cancel that arrives now finds either the running
        // task's source or none.
        lock (this)
        {
            _tokenSource = null;
        }
    }
    
    /// <summary>
    /// Returns null when nothing was started, which the caller treats as done; reopening the path
    /// already loaded replies at once as a load does: Started, Finished and the project list.
    /// </summary>
    private Task OpenSolution(string fileName)
    {
        if (fileName == null)
        {
            Console.WriteLine("Error: missing fileName parameter");
            return null;
        }
        if (fileName.Equals(_currentSolutionPath))
        {
            Console.WriteLine(Started);
            ReplyOpened();
            return null;
        }

        CloseSolution();
        EnableCancellation();
        // The returned task lets Run wait on the load when waitForCompletion is set.
        return Task.Factory.StartNew(() => OpenSolutionTask(fileName));
    }

    /// <summary>
    /// The end of a successful open, whether loaded or already loaded: Finished, one line per C#
    /// project, then an empty line.
    /// </summary>
    private void ReplyOpened()
    {
        Console.WriteLine(Finished);
        foreach (var projectName in ListProjects())
        {
            Console.WriteLine(projectName);
        }
        Console.WriteLine();
    }

    private const string ExceptionReportHeader = "E:Exception report:";

    private void OpenSolutionTask(string fileName)
    {
        try
        {
            var watch = new Stopwatch();
            watch.Start();

            Console.WriteLine(Started);
            // The token lets a Cancel command interrupt the load.
            var task = _workspace.OpenSolutionAsync(fileName, new StandardErrorLogger(), null, _tokenSource.Token);
            task.Wait();
            _solution = task.Result;
            // The path is remembered only when a solution came back, so a later OpenSolution of
            // the same path replies without reloading.
            _currentSolutionPath = _solution != null ? fileName : null;
            // A cancellation request seen after the load still reports Cancelled, and the loaded
            // solution is kept.
            if (_tokenSource.IsCancellationRequested)
            {
                Console.WriteLine(Cancelled);
            }
            else if (ListProjects().Count == 0)
            {
                Console.WriteLine("Error: solution does not contain any C# projects");
                // Clearing the solution makes later ListProjects and ParseProjects commands answer
                // that no solution has been opened.
                CloseSolution();
            }
            else
            {
                ReplyOpened();
                watch.Stop();
                Console.Error.WriteLine($"Opened solution successfully: {_currentSolutionPath}. Took {watch.ElapsedMilliseconds} ms");
            }
        }
        catch (Exception e)
        {
            // A load that is cancelled throws; like any other cancelled task it replies Cancelled.
            if (_tokenSource.IsCancellationRequested)
            {
                Console.WriteLine(Cancelled);
            }
            else
            {
                ReportError(e);
            }
            _solution = null;
            _currentSolutionPath = null;
        }

        // Reached on every path, so the token source is released whether the load succeeded,
        // failed or was cancelled.
        DisableCancellation();
    }

    private static void ReportError(Exception e)
    {
        // Avoid "One or more errors occurred" AggregateException messages in the user messages
        Exception exception = e is AggregateException aggregateException ? aggregateException.Flatten().InnerExceptions[0] : e;
    
        // The full exception text, stack trace included, goes to standard error with each line
        // prefixed E:, while standard output gets a one-line Error: reply with the message;
        // standard error is flushed first.
        Console.Error.WriteLine(ExceptionReportHeader);
        foreach (var eLine in exception.ToString().Split('\n'))
        {
            Console.Error.WriteLine("E:" + eLine.TrimEnd());
        }

        Console.Error.Flush();
        Console.WriteLine("Error: " + exception.Message.ReplaceLineEndings(" "));
    }

    private List<string> ListProjects()
    {
        var result = new List<string>();
        foreach (var project in _solution.Projects)
        {
            if (project.Language.Equals("C#"))
            {
                // Each entry reads name;assembly name;project directory, as in
                // "Core;Core.Lib;/src/Core"; a project file without a parent directory leaves the
                // last part empty.
                var directory = Directory.GetParent(project.FilePath)?.FullName;
                result.Add($"{project.Name};{project.AssemblyName};{directory}");
            }
        }

        return result;
    }

    /// <summary>
    /// Reads project names, one per line, until an empty line; names are trimmed and duplicates
    /// collapse in the set. End of input before the empty line is a protocol violation, and an
    /// empty list is an error; both start nothing and return null.
    /// </summary>
    private Task ParseProjects(TextReader input)
    {
        var projectNames = new HashSet<string>();
        while (true)
        {
            var line = input.ReadLine()?.Trim();
            if (line == null)
            {
                Console.WriteLine("Error: protocol violation");
                return null;
            }

            if (line.Length == 0)
            {
                break;
            }

            projectNames.Add(line);
        }

        if (projectNames.Count == 0)
        {
            Console.WriteLine("Error: expected list of projects to parse was empty");
            return null;
        }

        // The token source is claimed on the reading thread before the parse task starts, so the
        // task finds a source when it reads _tokenSource.Token.
        EnableCancellation();
        return Task.Factory.StartNew(() => ParseProjects(projectNames));
    }

    private void ReportProgress(int percentDone)
    {
        // Written as, for example, "Progress: 40".
        Console.WriteLine($"{Progress}: {percentDone}");
    }

    private void ParseProjects(HashSet<string> projectNames)
    {
        var analyzer = new CSharpAnalyzer();
        Console.WriteLine(Started);
        var cancellationToken = _tokenSource.Token;
        try
        {
            // A null model root is reported as Cancelled; a model is sent as ModelData, then one
            // JSON line, then Finished.
            var modelRoot = analyzer.Analyze(_solution, projectNames, cancellationToken, ReportProgress);
            if (modelRoot != null)
            {
                Console.WriteLine(ModelData);
                ModelWriter.StoreModel(modelRoot, Console.Out);
                Console.WriteLine(Finished);
            }
            else
            {
                Console.WriteLine(Cancelled);
            }
        }
        catch (Exception e)
        {
            // The token was read once at the start, so this check still sees the parse's own
            // source.
            if (cancellationToken.IsCancellationRequested)
            {
                Console.WriteLine(Cancelled);
            }
            else
            {
                ReportError(e);
            }
        }

        DisableCancellation();
    }

    private void CloseSolution()
    {
        // Does nothing when no solution is loaded; the remembered path is cleared along with the
        // solution, so a later open of the same path loads it again.
        if (_solution != null)
        {
            _workspace.CloseSolution();
            _solution = null;
            _currentSolutionPath = null;
        }
    }

    /// <summary>
    /// Runs after every parse, so the next parse starts from a freshly loaded solution. It waits
    /// for the token source like any other task, and a Cancel during the reload cancels the reload.
    /// A failed or cancelled reload keeps the solution parsed last, and is told on standard error
    /// alone, as the parse has already replied.
    /// </summary>
    private void ReopenSolution()
    {
        EnableCancellation();
        try
        {
            _workspace.CloseSolution();
            // Reopens the path remembered from the last successful open.
            var task = _workspace.OpenSolutionAsync(_currentSolutionPath, new StandardErrorLogger(), null, _tokenSource.Token);
            task.Wait();
            _solution = task.Result;
        }
        catch (Exception e)
        {
            // GetBaseException unwraps the AggregateException thrown by Wait, and the message is
            // kept on one line.
            Console.Error.WriteLine("E:Reloading the solution failed: " + e.GetBaseException().Message.ReplaceLineEndings(" "));
        }
        DisableCancellation();
    }

    /// <summary>
    /// Reads commands until end of input or Quit, and ignores unknown commands. With
    /// waitForCompletion each background task, including the reload that follows a parse, is
    /// awaited before the next line is read.
    /// </summary>
    public void Run(TextReader input, bool waitForCompletion = false)
    {
        var keepRunning = true;
        Console.WriteLine(Started);
        while (keepRunning)
        {
            var command = input.ReadLine()?.Trim();
            if (command == null)
            {
                break;
            }

            Task task = null;
            
            switch (command)
            {
                case "OpenSolution":
                    // The solution path is the line after the command.
                    task = OpenSolution(input.ReadLine()?.Trim());
                    break;
                case "CloseSolution":
                    CloseSolution();
                    Console.WriteLine(Ok);
                    break;
                case "ListProjects":
                {
                    if (_solution != null)
                    {
                        var projectNames = ListProjects();
                        if (projectNames.Count == 0)
                        {
                            Console.WriteLine("Error: the solution does not contain any C# projects");
                        }
                        else
                        {
                            Console.WriteLine(Ok);
                            foreach (var name in projectNames)
                            {
                                Console.WriteLine(name);
                            }
                            Console.WriteLine();
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error: no solution has been opened");
                    }
                    break;
                }
                case "ParseProjects":
                {
                    if (_solution != null)
                    {
                        task = ParseProjects(input);
                        // After the parse, whether it succeeded or not, the solution is reloaded;
                        // when ParseProjects started nothing, no reload is chained.
                        task = task?.ContinueWith((parseTask, _) =>
                        {
                            ReopenSolution();
                        },null);
                    }
                    else
                    {
                        Console.WriteLine("Error: no solution has been opened");
                    }
                    break;
                }
                case "Cancel":
                {
                    lock (this)
                    {
                        // With no task running there is no source, so Cancel does nothing; it
                        // sends no reply either way.
                        _tokenSource?.Cancel();
                    }
                    break;
                }
                case "Quit":
                {
                    keepRunning = false;
                    Console.WriteLine(Ok);
                    break;
                }
            }
            
            if (waitForCompletion)
            {
                task?.Wait();
            }
        }
    }
}
