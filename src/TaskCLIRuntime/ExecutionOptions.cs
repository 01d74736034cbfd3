using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoMate.TaskCLIRuntime
{
    /// <summary>
    /// The options of one run, parsed from the command line; switches ignore case.
    /// </summary>
    public class ExecutionOptions
    {
        public bool ShowHelp { get; set; }
        public bool Quiet { get; set; }
        public bool PromptForPassword { get; set; }
        public bool InstanceLogging { get; set; }
        public bool TaskIsStoppable { get; set; }
        /// <summary>
        /// Full path of the task file; TaskName is its file name without extension.
        /// </summary>
        public string TaskFileToExecute { get; set; } = string.Empty;
        public string TaskName { get; set; } = string.Empty;
        public string EncryptedTaskPassword { get; set; } = string.Empty;
        public string MapFileName { get; set; } = string.Empty;
        public string InstanceId { get; set; } = string.Empty;
        public string SettingsFile { get; set; } = string.Empty;
        public string VariableFile { get; set; } = string.Empty;
        public string InstanceLogFile { get; set; } = string.Empty;
        public LocalShowRunningTaskIndicatorWindow_t ShowRunningTaskIndicatorWindow { get; set; } = LocalShowRunningTaskIndicatorWindow_t.Undefined;
        public Dictionary<string, string> VariableNamesAndValues { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The defaults stand when parsing throws, so they take /q from the process's own command
        /// line to keep the parse-error message quiet.
        /// </summary>
        public static ExecutionOptions CreateDefaults()
        {
            return new ExecutionOptions { Quiet = Environment.GetCommandLineArgs().Skip(1).Any(arg => arg.Equals("/q", StringComparison.OrdinalIgnoreCase)) };
        }

        /// <summary>
        /// Parses the task file, name=value variables and switches; throws on a missing or second
        /// task file, an unknown switch, or a switch without its value.
        /// </summary>
        public static ExecutionOptions CreateFromCommandLine(string[] args)
        {
            ExecutionOptions options = new ExecutionOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A switch has no second '/', so an absolute path such as /tmp/task.xml is a task file.
                if (arg.StartsWith("/") && arg.IndexOf('/', 1) < 0)
                {
                    switch (arg.ToLowerInvariant())
                    {
                        case "/?": options.ShowHelp = true; break;
                        case "/q": options.Quiet = true; break;
                        case "/s": options.ShowRunningTaskIndicatorWindow = LocalShowRunningTaskIndicatorWindow_t.Hide; break;
                        case "/prompt": options.PromptForPassword = true; break;
                        case "/stoppable": options.TaskIsStoppable = true; break;
                        case "/password": options.EncryptedTaskPassword = ValueOf(args, ref i); break;
                        case "/map": options.MapFileName = ValueOf(args, ref i); break;
                        case "/instanceid": options.InstanceId = ValueOf(args, ref i); break;
                        case "/settings": options.SettingsFile = ValueOf(args, ref i); break;
                        case "/variablefile": options.VariableFile = ValueOf(args, ref i); break;
                        case "/log":
                            options.InstanceLogging = true;
                            options.InstanceLogFile = ValueOf(args, ref i);
                            break;
                        // ExecuteTask reads /isTemp itself after the run.
                        case "/istemp": ValueOf(args, ref i); break;
                        default: throw new ArgumentException("Unknown switch " + arg + ".");
                    }
                }
                else if (arg.Contains("="))
                {
                    string[] parts = arg.Split(new[] { '=' }, 2);
                    options.VariableNamesAndValues[parts[0]] = parts[1];
                }
                else if (string.IsNullOrEmpty(options.TaskFileToExecute))
                {
                    options.TaskFileToExecute = Path.GetFullPath(arg);
                    options.TaskName = Path.GetFileNameWithoutExtension(arg);
                }
                else
                    throw new ArgumentException("A second task file was given: " + arg + ".");
            }
            if (string.IsNullOrEmpty(options.TaskFileToExecute) && !options.ShowHelp)
                throw new ArgumentException("No task file was given.");
            return options;
        }

        /// <summary>
        /// Takes the argument after the switch at index i and moves i past it.
        /// </summary>
        private static string ValueOf(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
                throw new ArgumentException("The switch " + args[i] + " needs a value.");
            return args[++i];
        }
    }
}
