using Melmedex.Artemis.Common;
using Melmedex.Artemis.Simulation.Client.Lifetime;
using Melmedex.Artemis.Simulation.Client.ServiceConnections;
using Melmedex.Artemis.Simulation.Contracts.Services;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    /// <summary>
    /// This utility is used to simplify process execution.
    /// </summary>
    internal static class AimLauncherUtil
    {
        private static readonly IEnumerable<string> _interactiveDefaultLaunchArgs = new[] { "-Q", "-wASimHTML", "-cArtemisInteractive" };

        private static readonly IEnumerable<string> _batchDefaultLaunchArgs = new[] { "-wASim", "-cArtemis" };

        private static WindowsProcessJob _windowsProcessJob;

        /// <summary>
        /// Used to tell the SDK to launch a non-connecting AIM process exclusively...
        /// The connection classes will use this to launch a connection class to AIM.
        /// The launch AIM instance will not be attached and must be managed by the user.
        /// </summary>
        /// <param name="args">Flags to pass to the AIM instance</param>
        /// <param name="extraFlags">Any additional flags to pass the the AIM instance</param>
        internal static AimProcess LaunchAim(AimStartupArguments args, params string[] extraFlags)
        {
            if (args == null)
            {
                args = new AimStartupArguments();
            }
            // A console window in the host selects the batch script and stdio redirection;
            // otherwise the executable is launched without redirection.
            var useConsole = ProcessUtil.GetConsoleWindow() != System.IntPtr.Zero;
            var path = BuildProcessPath(useConsole);
            var environment = BuildEnvironment(args);
            var argList = BuildArguments(args, extraFlags);

            // The arguments are joined with single spaces and no quoting, so a flag containing
            // spaces splits into several arguments.
            var process = LaunchProcess(path, string.Join(" ", argList), environment, useConsole, args.TerminateAimOnClose);
            return new AimProcess(process, argList);
        }

        #region Auto Setup AIM Execution

        /// <summary>
        /// This method is used by the connection classes to build a process-launching command-line string with
        /// the correct executable based on whether a console-capable AIM is required
        /// </summary>
        /// <param name="useConsole">Whether the parent will stream the launched process' console I/O</param>
        private static string BuildProcessPath(bool useConsole)
        {
            var installRoot = System.Environment.GetEnvironmentVariable(VersionInfo.AimInstallEnvVar);

            if (string.IsNullOrEmpty(installRoot))
            {
                throw new System.InvalidOperationException($"AIM install not found! EnvVar {VersionInfo.AimInstallEnvVar} has not be set. Install AIM or use another constructor.");
            }

            // The executable is expected under <install root>\Framework\bin\Win64.
            var installPath = Path.Combine(installRoot, "Framework", "bin", "Win64");

            var path = Path.Combine(installPath, useConsole ? "runwb2.bat" : "RunWB2.exe");
            if (!File.Exists(path))
            {                
                throw new FileNotFoundException($"AIM was not found at {path}");
            }

            Trace.WriteLine($"Launch process: \n\t{path}");
            return path;
        }

        /// <summary>
        /// This method is used by the connection classes to build a process launching command-line arguments set
        /// based on the startup configuration object passed into the connection constructor.
        /// </summary>
        /// <param name="args">Configuration options for launching AIM</param>
        /// <param name="extraArgs">Any additional flags to pass the the AIM instance</param>
        private static IList<string> BuildArguments(AimStartupArguments args, string[] extraArgs)
        {
            var argList = new List<string>();
            if (args.Interactive)
            {
                argList.Add("--start-and-wait-interactive");
                argList.AddRange(_interactiveDefaultLaunchArgs);
            }
            else
            {
                argList.Add("--start-and-wait");
                argList.AddRange(_batchDefaultLaunchArgs);
            }
            // Added in both modes after the mode defaults, so it follows whichever set was chosen.
            argList.Add("-nowindow");

            if (args.FrameworkDiagnosticsLevel != DiagnosticsLevel.Off)
            {
                argList.Add("-kFramework.DebugLog");
            }

            if (args.ServiceTimeout > 0)
            {
                // The timeout is appended directly after the key, e.g. ServiceTimeout 30 gives
                // "-kArtemis.Timeout30". Zero or negative values add nothing.
                argList.Add($"-kArtemis.Timeout{args.ServiceTimeout}");
            }

            if (args.CustomFlags != null)
            {
                foreach (var flag in args.CustomFlags)
                {
                    // Custom flags get a "-k" prefix unless they already start with it, e.g. "Foo"
                    // becomes "-kFoo". A null entry throws.
                    argList.Add(flag.StartsWith("-k") ? flag : $"-k{flag}");
                }
            }

            if (extraArgs != null)
            {
                foreach (string flag in extraArgs)
                {
                    argList.Add(flag.StartsWith("-k") ? flag : $"-k{flag}");
                }
            }

            Trace.WriteLine($"Launch arguments: \n\t{string.Join("\n\t", argList)}");
            return argList;
        }

        /// <summary>
        /// This method is used by the connection classes to set up the environment variables passed
        /// to the process configuring the launched service connection Framework process.
        /// </summary>
        private static IDictionary<string, string> BuildEnvironment(AimStartupArguments args)
        {
            var environment = new Dictionary<string, string>();
            // The temporary directory is created before launch, so this can throw for an
            // unwritable path.
            environment.Add("TEMP", MakeTemporaryDirectory(args.TemporaryDirectory));
            environment.Add("GRPC_VERBOSITY", "ERROR");
            switch (args.FrameworkDiagnosticsLevel)
            {
                case DiagnosticsLevel.Normal:
                    environment.Add("MELMEDEX_FRAMEWORK_DEVELOPMENT", "1");
                    break;
                case DiagnosticsLevel.Verbose:
                    environment.Add("GRPC_TRACE", "all");
                    environment.Add("MELMEDEX_FRAMEWORK_DEVELOPMENT", "3");
                    break;
            }
            // PATH is replaced with an empty value in the child environment, so the launched
            // process cannot resolve programs through the parent's search path.
            environment.Add("PATH", string.Empty);
            Trace.WriteLine($"Launch environment: \n\t{string.Join("\n\t", environment)}");
            return environment;
        }

        /// <summary>
        /// This method handles setting up a temporary directory for the spawned headless AIM instance to utilize.
        /// </summary>
        /// <param name="tempFolder">The temporary directory specified by a given AimStartupArguments structure.</param>
        /// <returns>Returns the temporary folder for the connected AIM instance to use.</returns>
        private static string MakeTemporaryDirectory(string tempFolder)
        {
            if (string.IsNullOrWhiteSpace(tempFolder))
            {
                // The default is a fixed "Artemis" folder under the current user's TEMP, shared by
                // every launch that gives no directory.
                tempFolder = System.Environment.ExpandEnvironmentVariables(@"%TEMP%\Artemis");
            }

            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            return tempFolder;
        }

        /// <summary>
        /// This method is used to start another process using the process path, arguments, and environment specified.
        /// </summary>
        /// <param name="pathToExecutable">Path to the target binary to spawn a process for</param>
        /// <param name="arguments">Command line arguments for configuring the process under the Framework.</param>
        /// <param name="environment">Environment variables to set for the launched process.</param>
        /// <param name="redirectStdIO">Whether to redirect the Stdio or not to the parent Extension.</param>
        /// <param name="terminateOnClose">Whether to terminate the launched process when the parent Extension closes</param>
        private static Process LaunchProcess(string pathToExecutable, string arguments, IDictionary<string, string> environment, bool redirectStdIO, bool terminateOnClose)
        {
            var startInfo = new ProcessStartInfo
            {
                Arguments = arguments,
                FileName = pathToExecutable,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = redirectStdIO,
                RedirectStandardError = redirectStdIO,
                RedirectStandardInput = redirectStdIO
            };


            if (environment != null && environment.Count > 0)
            {
                var environmentVariables = startInfo.Environment;
                foreach (var variable in environment)
                {
                    // Indexer assignment overrides values inherited from the parent environment
                    // instead of throwing on duplicates.
                    environmentVariables[variable.Key] = variable.Value;
                }
            }

            var dir = Path.GetDirectoryName(pathToExecutable);
            if (!string.IsNullOrEmpty(dir))
            {
                // The working directory is the executable's folder so files next to it resolve.
                startInfo.WorkingDirectory = dir;
            }

            var process = new Process { StartInfo = startInfo };
            if (redirectStdIO)
            {
                process.OutputDataReceived += (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.Data)) return;
                    Trace.WriteLine("[@]\t" + e.Data.Replace("\n", "\n[@]\t"));
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.Data)) return;
                    Trace.WriteLine("[E]\t" + e.Data.Replace("\n", "\n[E]\t"));
                };
            }

            Trace.WriteLine($"Starting Process: '{pathToExecutable}', in '{startInfo.WorkingDirectory}'");
            Trace.WriteLine($"Environment: \n\t{string.Join("\n\t", startInfo.Environment)}");

            // Start comes before the job assignment, so the process runs briefly outside the job.
            process.Start();
            if (terminateOnClose)
            {
                // One job object is shared by all launches that request termination on close; the
                // lazy creation has no lock.
                if (_windowsProcessJob == null)
                {
                    _windowsProcessJob = new WindowsProcessJob();
                }
                _windowsProcessJob.AddProcess(process);
            }

            if (redirectStdIO)
            {
                // Asynchronous reads begin only after Start; the handlers were attached earlier so
                // no line is missed.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            return process;
        }

        #endregion
    }
}
