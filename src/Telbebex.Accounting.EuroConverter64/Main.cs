/*
 * Runs a conversion as a child process: it parses command-line switches, finds the process that
 * launched it (from a parentProcessId switch or a WMI query) and exits with 1 unless that process
 * is still running. It then starts a ParentProcessMonitor on that id, requires pipe, conn and
 * relationsFile values, and passes them with the optional flags and user id to
 * EuroConversionRunner, whose Run result becomes the exit code. Any exception also yields 1, and
 * the monitor, once created, is disposed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Telbebex.Accounting.EuroConverter64
{
    class Program
    {
        /// <summary>
        /// Static so the finally block can dispose it after an early return or exception; it stays
        /// null until the parent check passes.
        /// </summary>
        private static ParentProcessMonitor _parentMonitor;

        static int Main(string[] args)
        {
            try
            {
                var arguments = ParseArguments(args);

                int? parentProcessId = null;
                if (arguments.TryGetValue("parentProcessId", out string parentProcessIdStr) &&
                    int.TryParse(parentProcessIdStr, out int pid))
                {
                    parentProcessId = pid;
                }
                else
                {
                    // Without a usable switch the id comes from WMI, and a null result there ends
                    // the run with exit code 1.
                    parentProcessId = GetParentProcessId(Process.GetCurrentProcess().Id);
                }

                if (!parentProcessId.HasValue)
                {
                    return 1;
                }

                // Check if parent process exists
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // the catch below turns into exit code 1.
                    var parentProcess = Process.GetProcessById(parentProcessId.Value);
                    if (parentProcess.HasExited)
                    {
                        return 1;
                    }
                    parentProcess.Dispose();
                }
                catch (ArgumentException)
                {
                    return 1;
                }

                // Start monitoring parent process
                _parentMonitor = new ParentProcessMonitor(parentProcessId.Value);
                // Monitoring starts before the remaining switches are checked, so those early
                // returns still pass through the finally that disposes it.
                _parentMonitor.Start();

                // Get command line arguments
                if (!arguments.TryGetValue("pipe", out string pipeName) || string.IsNullOrEmpty(pipeName))
                {
                    return 1;
                }

                if (!arguments.TryGetValue("conn", out string connectionString) || string.IsNullOrEmpty(connectionString))
                {
                    return 1;
                }

                if (!arguments.TryGetValue("relationsFile", out string relationsFile) || string.IsNullOrEmpty(relationsFile))
                {
                    return 1;
                }

                // Presence alone enables each option: a bare --templates stores "true", but any
                // value, even "false", also turns it on.
                bool convertFixedAssets = arguments.ContainsKey("fixedAssets");
                bool convertTemplates = arguments.ContainsKey("templates");
                bool convertReschedules = arguments.ContainsKey("reschedules");

                int? userId = null;
                // A missing or unparsable userId leaves null instead of failing the run.
                if (arguments.TryGetValue("userId", out string userIdStr) && int.TryParse(userIdStr, out int uid))
                {
                    userId = uid;
                }

                // The reporter is disposed when Run returns or throws.
                using (ProgressReporter progressReporter = new ProgressReporter(pipeName))
                {
                    EuroConversionRunner converter = new EuroConversionRunner(connectionString, relationsFile, userId,
                        convertFixedAssets, convertTemplates, convertReschedules, progressReporter);
                    return converter.Run();
                }
            }
            catch (Exception)
            {
                // Silently fail
                return 1;
            }
            finally
            {
                _parentMonitor?.Dispose();
            }
        }

        /// <summary>
        /// Gets the parent process ID using WMI
        /// </summary>
        private static int? GetParentProcessId(int processId)
        {
            try
            {
                // processId is an int, so the query text holds only digits; the first matching row
                // supplies the result, and no rows falls through to null.
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        return Convert.ToInt32(obj["ParentProcessId"]);
                    }
                }
            }
            catch
            {
                // Ignore errors
            }

            return null;
        }

        /// <summary>
        /// Parses command line arguments in format --key=value or --key value
        /// </summary>
        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            // Keys are case-insensitive, so --Pipe and --pipe share one entry, and a repeated key
            // keeps its last value.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                
                if (arg.StartsWith("--"))
                {
                    string key;
                    string value;

                    int equalsIndex = arg.IndexOf('=');
                    // The split is at the first '=', so "--conn=Server=x" gives key "conn" and
                    // value "Server=x".
                    if (equalsIndex > 0)
                    {
                        key = arg.Substring(2, equalsIndex - 2);
                        value = arg.Substring(equalsIndex + 1).Trim('"');
                    }
                    else
                    {
                        key = arg.Substring(2);
                        // The next argument is taken as the value unless it is another switch;
                        // arguments not starting with "--" and not consumed here are ignored.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                        {
                            value = args[i + 1].Trim('"');
                            i++; // Skip next argument
                        }
                        else
                        {
                            value = "true"; // Flag without value
                        }
                    }

                    result[key] = value;
                }
            }

            return result;
        }
    }
}
