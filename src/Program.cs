/*
 * Entry point that builds a ParserDaemon from the first argument and runs it on standard input. A
 * type-load failure stops at once; any other failure falls back through two more constructors.
 * Details go to standard error as "E:" lines, while standard output gets at most one "Error:"
 * line.
 */
using ZalvaNia;

using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

internal class Program
{
    private static void Main(string[] args)
    {
        ParserDaemon daemon = null;
        bool terminate = false;

        if (args.Length < 1)
        {
            Console.WriteLine("Error: C# daemon requires at least one parameter");
            return;
        }

        try
        {
            daemon = new ParserDaemon(args[0], true);
        }
        catch (ReflectionTypeLoadException rte)
        {
            Console.WriteLine($"Error: Type Loading Problem (see log for more details): {rte.Message}");
            // A loader exception may be null, hence the null-conditional access.
            foreach (var exception in rte.LoaderExceptions)
            {
                Console.Error.WriteLine($"E:{exception?.Message}");
                // Adds the fusion log when a missing file supplied one.
                if (exception is FileNotFoundException fnfe && !string.IsNullOrEmpty(fnfe.FusionLog))
                {
                    Console.Error.WriteLine("E:Fusion Log:");
                    Console.Error.WriteLine($"E:{fnfe.FusionLog}");
                }
            }

            // The reason is already on standard output, so the generic failure line below is
            // skipped.
            terminate = true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"E:Daemon failed to start [method 1]({ex.GetType().FullName}) {ex.Message}");

            try
            {
                // Retries with false as the second argument, then with no arguments; each failure
                // is logged.
                daemon = new ParserDaemon(args[0], false);
            }
            catch (Exception ex2)
            {
                Console.Error.WriteLine($"E:Daemon failed to start [method 2]({ex2.GetType().FullName}) {ex2.Message}");

                try
                {
                    daemon = new ParserDaemon();
                }
                catch (Exception ex3)
                {
                    Console.Error.WriteLine($"E:Daemon failed to start [method 3]({ex3.GetType().FullName}) {ex3.Message}");
                }
            }
        }

        if (daemon == null)
        {
            if (!terminate)
            {
                Console.WriteLine("Error: C# parser daemon failed to start (see logfile for details)");
            }
        }
        else
        {
            try
            {
                // Crashes are caught so the final delay still runs.
                daemon.Run(Console.In, false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"E:Daemon crashed: ({ex.GetType().FullName}) {ex.Message}");
            }
        }

        // We give any tasks a bit of time to clean up (e.g. shutting down the logging task).
        Task.Delay(100).Wait();
    }
}
