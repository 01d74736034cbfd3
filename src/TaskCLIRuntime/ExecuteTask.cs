using AutoMate.IPC;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using AutoMate.TaskCLIRuntime.UI;
using AutoMate.Tasks;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter;
using AutoMate.Interpreter.Runtime;
using AutoMate.Constructs.v11;
using AutoMate.Logging;
using System.Diagnostics;
using System.Dynamic;

namespace AutoMate.TaskCLIRuntime
{
    ///<summary>
    ///takes arguments and executes a task
    ///</summary>
    public class ExecuteTask
    {
        /// <summary>
        /// The task interpreter's host used to begin execution of a task
        /// </summary>
        private ExecutionManager TaskHost;

        /// <summary>
        /// The host window if running with a gui
        /// </summary>
        private RunningTaskIndicatorWindow IndicatorWindow = null;

        /// <summary>
        /// All command options after being parsed from the command line
        /// </summary>
        private ExecutionOptions options = null;

        /// <summary>
        /// The IPC map for status reporting back to the caller and VCL
        /// </summary>
        private RunningTaskIPC_VCLMapFile MapFile = null;

        /// <summary>
        /// Trigger variables loaded from mmf
        /// </summary>
        private Dictionary<string, string> TriggerParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The name of the current task at the top of the interpreter's stack
        /// </summary>
        private string MainTaskName = string.Empty;

        /// <summary>
        /// Main entry point for the TaskCLIRuntime executable.
        /// </summary>
        /// <param name="args">The string array of command line arguments</param>
        [STAThread]
        public void Main(string[] args)
        {
            AutoMateDebugSettings mySettings = new AutoMateDebugSettings();
            if (mySettings.TaskHost.Enabled)
            {
                if (mySettings.TaskHost.OutputToDebugFile)
                {
                    ApplicationDebugLog.RegisterDebugLog(mySettings.TaskHost.OutputDebugFilename);
                    // Logs the command line with the value after /password (matched
                    // case-insensitively) replaced by <hidden>; the index skip keeps that value
                    // out of the log.
                    string msg = "***Starting " + Process.GetCurrentProcess().MainModule.FileName;
                    try
                    {
                        for (int i = 0; i < args.Length; i++)
                        {
                            msg += " ";
                            if (args[i].ToLower() == "/password")
                            {
                                msg = msg + args[i] + " <hidden>";
                                i++;
                            }
                            else
                                msg += args[i];
                        }
                    }
                    catch (Exception exp)
                    {
                        msg = msg + " (exception with command line: " + exp.Message;
                    }
                    ApplicationDebugLog.Write(msg, EntrySeverity.Info);
                }
            }

            // The marker file is checked in the launch working directory, before it is changed
            // below, and stalls startup for 10 seconds to allow a debugger to attach.
            if (File.Exists("AMTask_Debug_WaitForDebugger.xml")) Thread.Sleep(10000);

            // From here on, relative paths resolve against the executable's folder rather than the
            // caller's working directory.
            string currentDirectory = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            if (!string.IsNullOrEmpty(currentDirectory))
                Directory.SetCurrentDirectory(currentDirectory);

            // Defaults are set before parsing so that DisplayMessage, which reads options.Quiet,
            // still works when parsing throws.
            options = ExecutionOptions.CreateDefaults();

            bool UserClosedWindow = false;
            bool HelpRequested = false;
            bool ResultOfArgs = false;

            // Created before any failure path so that the disposal after execution always has an
            // instance.
            TaskHost = new ExecutionManager();

            try
            {
                options = ExecutionOptions.CreateFromCommandLine(args);
                HelpRequested = options.ShowHelp;
                ResultOfArgs = true;
            }
            catch (Exception exp)
            {
                DisplayMessage(string.Format(Properties.Resources.ErrorInCommandLine, exp.Message));
            }

            // A parse failure skips everything below except the end log entry.
            if (ResultOfArgs)
            {
                // BEGIN Help ********************************************************************
                if (!HelpRequested)
                {
                    bool FormProceedResult = true;
                    if (options.PromptForPassword)
                    {
                        // Stays true when the header cannot be read, so an unreadable file still
                        // prompts for a password.
                        bool PasswordProtected = true;
                        
                        // READ AMB HEADER FROM FILE TO DETERMINE IF PASSWORD REQUIRED
                        try
                        {
                            string executionPath = Environment.GetCommandLineArgs()[0];
                            string location = Path.GetDirectoryName(executionPath);
                            // Under a test runner the executable path points at the runner, so
                            // plugins are loaded from the working directory instead.
                            if (executionPath.ToLower().Contains("vstest"))
                                location = Directory.GetCurrentDirectory();
                            else if (string.IsNullOrEmpty(location))
                                location = Directory.GetCurrentDirectory();

                            PluginCoordinator pluginManager = new PluginCoordinator(location);
                            Uri fileHandle = new Uri("file://" + options.TaskFileToExecute);
                            using (ITaskReader serializer = TaskSerializer.DefaultReader)
                            {
                                Tasks.Task theLoadedTask = serializer.ReadRuntime(fileHandle, pluginManager);
                                PasswordProtected = theLoadedTask.AMLIsEncrypted;
                            }
                        }
                        catch
                        {
                            // We cannot get header information from the file; password is assumed to be required avoiding file format isssues
                            // like us being over the degree of tollerance in the deserialization code.
                        }

                        // SHOW BROWSER PASSWORD DIALOG
                        if (PasswordProtected)
                        {
                            PasswordForm aForm = new PasswordForm();
                            aForm.TaskName = options.TaskName;
                            // Cancelling the dialog skips execution entirely; the map file is then
                            // never opened or written.
                            if (aForm.ShowDialog() == DialogResult.OK)
                                options.EncryptedTaskPassword = aForm.GetPassword();
                            else
                                FormProceedResult = false;
                        }
                    }

                    // WE ARE READY TO PROCEED WITH EXECUTION OF RUNTIME
                    if (FormProceedResult)
                    {
                        Exception FatalException = null;
                        try
                        {
                            // loaded for trigger triggerInputs, and useful for arguments
                            MapFile = new RunningTaskIPC_VCLMapFile(options.MapFileName);
                            try
                            {
                                // If Open fails, Opened stays false and later result writes are
                                // skipped. If Read fails after Open, results are still written but
                                // no trigger inputs are applied.
                                MapFile.Open();
                                MapFile.Read();
                                GetTriggersFromMapFile();
                            }
                            catch 
                            {
                                // We can't retrieve triggers from the file, so just continue with an empty trigger list.
                            }

                            TaskServicePreferencesConstruct runtimeSettings = null;
                            if (!string.IsNullOrEmpty(options.SettingsFile))
                                runtimeSettings = RuntimeSettingsUtilities.RuntimeSettingsFromFile(options.SettingsFile);

                            bool ExecutionReady = false;

                            try
                            {
                                // --------------------------------------------------------------------------
                                // BEGIN Execution CORE
                                // --------------------------------------------------------------------------
                                // initialize interpreter of current task; the result is a statement of ready to run or invalid task
                                string EncryptionKey = string.Empty;
                                if (!string.IsNullOrEmpty(options.EncryptedTaskPassword))
                                {
                                    // The password is decrypted with the instance id. When
                                    // decryption returns the input unchanged, the input is used as
                                    // given; otherwise the first five chars of the result are
                                    // dropped.
                                    EncryptionKey = StringManager.DecryptAutoMateString(options.EncryptedTaskPassword, options.InstanceId);
                                    if (EncryptionKey != options.EncryptedTaskPassword)
                                        EncryptionKey = EncryptionKey.Substring(5);
                                }

                                // Convert the variable aspects of the ExecutionOptions.VariableNamesAndValues to List<Variable>
                                List<Variable> variables = options.VariableNamesAndValues.Select(x => new Variable() { Name = x.Key, DefaultValue = x.Value, Accessibility = AccessLevel.Public, TextType = VariableTextType.Normal, Type = AMVariableType.Generic }).ToList();

                                // Command-line variables enter as public generic variables with
                                // their values as defaults. The handlers below are attached before
                                // StartTask so the first task and step events are seen.
                                TaskHost.InitializeTaskInterpreter(options.TaskFileToExecute, EncryptionKey, null, runtimeSettings, variables, options.InstanceLogging, options.InstanceLogFile);
                                TaskHost.TaskInterpreter.OnStepStarted += new StepStartedHandler(TaskInterpreter_OnStepStarted);
                                TaskHost.TaskInterpreter.OnTaskStarted += new TaskStartedHandler(TaskInterpreter_OnTaskStarted);
                                TaskHost.TaskInterpreter.OnProgressChanged += new ProgressChangedHandler(TaskInterpreter_OnProgressChanged);
                                ExecutionReady = true;
                            }
                            catch (Exception constructException)
                            {
                                // Construction errors are reported with code 999 and shown unless
                                // Quiet is set; execution is skipped, but cleanup still runs.
                                FailWithErrorText(constructException.Message);
                            }

                            if (ExecutionReady)
                            {
                                // show information window about running task
                                LocalShowRunningTaskIndicatorWindow_t showIndicatorWindow = TaskHost.TaskInterpreter.RuntimeSettings.ShowRunningTaskWindow ?
                                                                                                LocalShowRunningTaskIndicatorWindow_t.Show : LocalShowRunningTaskIndicatorWindow_t.Hide;
                                // The runtime setting decides first; a command-line value other
                                // than Inherit overrides it.
                                if (options.ShowRunningTaskIndicatorWindow != LocalShowRunningTaskIndicatorWindow_t.Undefined)
                                    showIndicatorWindow = options.ShowRunningTaskIndicatorWindow;

                                if (showIndicatorWindow == LocalShowRunningTaskIndicatorWindow_t.Show)
                                {
                                    IndicatorWindow = new RunningTaskIndicatorWindow();
                                    IndicatorWindow.AlwaysOnTop = TaskHost.TaskInterpreter.RuntimeSettings.RunningTaskOnTop;
                                    IndicatorWindow.ShowTitleBar = TaskHost.TaskInterpreter.RuntimeSettings.RunningTaskWindowWithTitleBar;
                                    IndicatorWindow.UseTransparency = TaskHost.TaskInterpreter.RuntimeSettings.RunningTaskWindowTransparent;
                                    IndicatorWindow.ShowStopTask = options.TaskIsStoppable;
                                    if (IndicatorWindow.AutoPosition) IndicatorWindow.PositionWindowRelativeToOtherIndicatorWindows();
                                    IndicatorWindow.DisplayForm();
                                    // Lets the window paint before the task starts.
                                    Application.DoEvents();
                                }

                                bool ProgramConfigurationSuccess = false;
                                try
                                {
                                    TaskHost.ApplyOptionsToTaskInstance(options);
                                    // Trigger inputs are applied after the options and before
                                    // shared variables are restored from the variable file.
                                    TaskHost.TaskInterpreter.SetTriggerVariableValues(TriggerParameters);
                                    if (!string.IsNullOrEmpty(options.VariableFile))
                                        TaskHost.TaskInterpreter.RestoreSharedVariablesFromFile(options.VariableFile, System.Text.Encoding.Unicode, options.InstanceId);
                                    ProgramConfigurationSuccess = true;
                                }
                                catch (Exception postConstructorException)
                                {
                                    DisplayMessage(string.Format(Properties.Resources.ErrorInCommandLine, postConstructorException.Message));
                                }
                                if (ProgramConfigurationSuccess)
                                {
                                    // performs actual execution of runtime task (step processing engine)
                                    TaskHost.StartTask();

                                    // this loop is so that we can clean up properly when manual abort/stop is invoked
                                    while (!TaskHost.TaskInterpreter.HasCompleted)
                                    {
                                        // Polls every 25 ms and pumps messages so the indicator
                                        // window stays responsive and its stop request can be
                                        // seen.
                                        Thread.Sleep(25);
                                        Application.DoEvents();

                                        // we need to handle when user sends us a request to stop execution manually
                                        if (IndicatorWindow != null && IndicatorWindow.StopRequested && !UserClosedWindow)
                                        {
                                            // The flag makes StopExecution run only once.
                                            // Suspend/resume processing is skipped on that pass
                                            // and resumes on later passes while the task winds
                                            // down.
                                            UserClosedWindow = true;
                                            TaskHost.StopExecution();
                                        }
                                        else
                                            TaskHost.TaskInterpreter.ProcessSuspendResumeStates(options.InstanceId);
                                    }

                                    // Shared variables are saved back only when configuration
                                    // succeeded and the task has completed.
                                    if (!string.IsNullOrEmpty(options.VariableFile))
                                        TaskHost.TaskInterpreter.SaveSharedVariables(options.VariableFile, System.Text.Encoding.Unicode, true, options.InstanceId);
                                }
                                else
                                    FailWithErrorText("The task host could not be configured.");

                                // save all information so that other processes can know how execution completed
                                if (MapFile.Opened)
                                    WriteTaskResultToMapFile(TaskHost.TaskInterpreter.Result);
                                // Taken after the result is written, so a fatal interpreter error
                                // is reported on top of it below.
                                FatalException = TaskHost.TaskInterpreter.ProcessorException;
                            }
                        }
                        catch (Exception preConstructorException)
                        {
                            // Catches failures outside the inner handlers, such as reading the
                            // settings file, and reports them through the same fatal-error path.
                            FatalException = preConstructorException;
                        }

                        // BEGIN Clean up Runtime
                        TaskHost.DisposeTaskInterpreter();

                        if (FatalException != null)
                        {
                            string msg = string.Format(Properties.Resources.FatalExecutionException, FatalException.Message);
                            // A fatal error replaces any result in the map with Fail and code 999.
                            FailWithErrorText(msg);
                        }

                        // clean up Map file
                        if (MapFile != null && MapFile.Opened)
                        {
                            // This final Commit persists fields that were only set in memory, such
                            // as a Stop result with no error stack.
                            MapFile.Commit();
                            MapFile.Close();
                        }

                        for (int i = 0; i < args.Length; i++)
                        {
                            // When /isTemp (matched case-sensitively) is followed by exactly
                            // "True", the file named by the first argument is deleted after the
                            // run.
                            if (args[i].Equals("/isTemp") && i + 1 < args.Length && args[i + 1].Equals("True"))
                            {
                                if (File.Exists(args[0]))
                                    File.Delete(args[0]);
                            }
                        }
                    }
                }
                else
                {
                    DisplayHelp();
                }
                // END Show Help ********************************************************************
            }

            // Written on every path, including parse failure, help and a cancelled password
            // prompt.
            ApplicationDebugLog.Write("***Ended " + Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Translates the running tasks result to the public format of stop, success, or fail. Used for IPC messaging
        /// </summary>
        /// <param name="theResult">The running tasks <see cref="TaskResult"/></param>
        /// <returns>The corresponding data structure</returns>
        private AMIPCErrorCodes TaskResultToIPCErrorCode(TaskResult theResult)
        {
            // Only Success maps to Success, and ExecutionAborted and TaskStopped map to Stop;
            // every other result, including unlisted ones, maps to Fail.
            AMIPCErrorCodes mapResultErrorCode = AMIPCErrorCodes.Fail;
            switch (theResult)
            {
                case TaskResult.ExecutionAborted:
                    mapResultErrorCode = AMIPCErrorCodes.Stop;
                    break;
                case TaskResult.Aborted:
                    mapResultErrorCode = AMIPCErrorCodes.Fail;
                    break;
                case TaskResult.Error:
                    mapResultErrorCode = AMIPCErrorCodes.Fail;
                    break;
                case TaskResult.TaskStopped:
                    mapResultErrorCode = AMIPCErrorCodes.Stop;
                    break;
                case TaskResult.Success:
                    mapResultErrorCode = AMIPCErrorCodes.Success;
                    break;
                case TaskResult.Unknown:
                default:
                    mapResultErrorCode = AMIPCErrorCodes.Fail;
                    break;
            }

            return mapResultErrorCode;
        }

        /// <summary>
        /// Used on exceptions when we have decided to failure the execution. Will terminate the running task and update the user.
        /// </summary>
        /// <param name="ErrorText">The exception message describing the failure this instance of execution.</param>
        private void FailWithErrorText(string ErrorText)
        {
            // Host-side failures always use error code 999.
            FailTaskWithErrorText(ErrorText, 999);
            DisplayMessage(ErrorText);
        }

        /// <summary>
        /// Sends error details to the IPC
        /// </summary>
        /// <param name="ErrorText">The exception message describing the failure this instance of execution.</param>
        /// <param name="ErrorCode">The result of the runtimes processing in relation to a <see cref="TaskResult"/> enum.</param>
        private void FailTaskWithErrorText(string ErrorText, int ErrorCode)
        {
            // Requires MapFile to be constructed, since Erred is set on it without a check.
            // Clearing first resets Erred to Success, so Fail must be set after it; both steps
            // commit only when the map is open.
            ClearErrorInMapFile();
            MapFile.Data.Erred = TaskResultToIPCErrorCode( TaskResult.Error);
            // Step -1 and an empty function name mark an error that is not tied to a step.
            WriteErrorToMapFile(ErrorText, ErrorCode, string.Empty, -1);
        }

        /// <summary>
        /// Translates the internal result (<see cref="TaskResult"/>) and maps to the external (<see cref="AMIPCErrorCodes"/>)
        /// and then stores them in the mmf for communication back to the process that started VCLTaskRuntime.exe.
        /// </summary>
        /// <param name="theResult">The result of the runtimes processing in relation to a <see cref="TaskResult"/> enum.</param>
        private void WriteTaskResultToMapFile(TaskResult theResult)
        {
            if (MapFile != null && MapFile.Opened)
            {
                // Erred is set in memory only; for Stop, or Fail with an empty error stack, it
                // reaches the map at the final Commit in Main.
                MapFile.Data.Erred = TaskResultToIPCErrorCode(theResult);
                // Only Fail results with a non-empty error stack are written here, and the top
                // stack item supplies the function and step.
                if (MapFile.Data.Erred != AMIPCErrorCodes.Success && MapFile.Data.Erred != AMIPCErrorCodes.Stop && TaskHost.TaskInterpreter.ErrorStack != null && TaskHost.TaskInterpreter.ErrorStack.StackItems.Count > 0)
                {
                    WriteErrorToMapFile(TaskHost.TaskInterpreter.ErrorStack.ErrorText, TaskHost.TaskInterpreter.ErrorStack.ErrorCode, TaskHost.TaskInterpreter.ErrorStack.StackItems[0].TaskFunctionName, TaskHost.TaskInterpreter.ErrorStack.StackItems[0].StepNumber);
                    MapFile.Data.StackTraceErrorElementXML = TaskHost.TaskInterpreter.ErrorStack.ToXml();
                    MapFile.Commit();
                }
                else if (MapFile.Data.Erred == AMIPCErrorCodes.Success)
                {
                    // Variables are stored first and persisted by the Commit inside
                    // ClearErrorInMapFile, which also resets the step number to -1.
                    StoreVariablesOnMapFile();
                    ClearErrorInMapFile();
                }
            }
        }

        /// <summary>
        /// Pushes error details to the Map file
        /// </summary>
        /// <param name="ErrorText">The exception message</param>
        /// <param name="ErrorCode">The code corresponding to the error</param>
        /// <param name="ErrorFunction">The name of this task</param>
        /// <param name="StepNumber">The step of the task which caused the error</param>
        private void WriteErrorToMapFile(string ErrorText, int ErrorCode, string ErrorFunction, int StepNumber)
        {
            if (MapFile != null && MapFile.Opened)
            {
                MapFile.Data.ErrorText = ErrorText;
                MapFile.Data.ErrorCode = ErrorCode;
                MapFile.Data.ErrorFunction = ErrorFunction;
                MapFile.Data.StepNumber = StepNumber;
                // Commits the whole layout, including any other fields changed in memory since the
                // last commit.
                MapFile.Commit();
            }
        }

        /// <summary>
        /// Gets rid of error values in the Map file
        /// </summary>
        private void ClearErrorInMapFile()
        {
            if (MapFile != null && MapFile.Opened)
            {
                // Callers that want another result must set Erred after this call.
                MapFile.Data.Erred = AMIPCErrorCodes.Success;
                WriteErrorToMapFile("", 0, "", -1);
            }
        }

        /// <summary>
        /// Reads the mmf and gathers a collection of &lt;TriggerInputs&gt; from the mmf
        /// </summary>
        private void GetTriggersFromMapFile()
        {
            // doneChars records that the previous char was 0x00; a second 0x00 in a row ends
            // parsing, so the zero padding after the last entry is never scanned.
            bool doneChars = false;
            StringBuilder build = new StringBuilder();
            var input = MapFile.Data.TriggerParamBuffer;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == (char)0x00)
                {
                    if (doneChars)
                        break;
                    else
                        doneChars = true;

                    string varString = build.ToString();
                    build.Clear();

                    if (varString.Length > 0)
                    {
                        char[] varDelimit = { '=' };
                        // Splitting into at most two parts keeps any further '=' in the value.
                        // Example: "a=1=2\0b\0\0c=3" yields a = "1=2" and b = ""; c comes after
                        // the double 0x00 and is never read. Text after the last 0x00 is never
                        // added.
                        string[] varParts = varString.Split(varDelimit, 2);
                        string varName = varParts[0];
                        string varVal = string.Empty;
                        if (varParts.Length == 2)
                            varVal = varParts[1];
                        try
                        {
                            // Names compare case-insensitively; a repeated name throws here and is
                            // ignored, so the first value wins.
                            TriggerParameters.Add(varName, varVal);
                        }
                        catch
                        {
                            // we had thrown an exception back up to his before but Options.ParseCommandLine() 
                            // actually threw the same exception one level higher (therefore wrapping this one)
                            // so decided to ignore this code explicitly sense we have never reach it in practice
                        }
                    }
                }
                else
                {
                    build.Append(c);
                    doneChars = false;
                }
            }
        }

        /// <summary>
        /// Displays a message to the user
        /// </summary>
        /// <param name="Message">The message to display</param>
        private void DisplayMessage(string Message)
        {
            // Nothing is shown when Quiet is set; the caption is the executable path.
            if (!options.Quiet)
            {
                string caption = Environment.GetCommandLineArgs()[0];
                MessageBox.Show(Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Displays command line help to the user
        /// </summary>
        private void DisplayHelp()
        {
            string theFile = Environment.GetCommandLineArgs()[0];
            string helpText = string.Format(Properties.Resources.HELPTEXT, theFile.ToUpper(), "22.1.0.64", theFile);
            DisplayMessage(helpText);
        }

        /// <summary>
        /// Generic utility. Displays the error text passed to the user.
        /// </summary>
        /// <param name="ErrorText"></param>
        private void DisplayError(string ErrorText)
        {
            DisplayMessage(ErrorText);
        }

        /// <summary>
        /// Handles an event fired by the interpreter to update the GUI with percentage complete of a task instance
        /// </summary>
        /// <param name="sender">This instance sender</param>
        /// <param name="args">Container of percentage complete</param>
        private void TaskInterpreter_OnProgressChanged(object sender, Interpreter.EventArguments.ProgressChangedArgs args)
        {
            if (IndicatorWindow != null)
            {
                IndicatorWindow.CurrentStepProgress = args.CurrentProgress;
                IndicatorWindow.RefreshIndicatorWindow();
            }
        }

        /// <summary>
        /// Handles an event fired by the Interpreter to update the gui with the task name on a child task beginning
        /// </summary>
        /// <param name="sender">This instance's sender</param>
        /// <param name="args">Container of the name of the task which is starting</param>
        private void TaskInterpreter_OnTaskStarted(object sender, Interpreter.EventArguments.TaskStartedArgs args)
        {
            // Only the first task to start sets the name; child tasks started later do not replace
            // it.
            if (string.IsNullOrEmpty(MainTaskName))
            {
                MainTaskName = args.TaskName;
                if (IndicatorWindow != null)
                {
                    IndicatorWindow.MainTaskName = MainTaskName;
                    IndicatorWindow.RefreshIndicatorWindow();
                }
            }
        }

        /// <summary>
        /// Handles an event fired by the Interpreter on the start of a new step, and updates the task name, function name, current step, and progress to 0. 
        /// These values are then reflected by the running task window.
        /// </summary>
        /// <param name="sender">This instance sender</param>
        /// <param name="args">Container of the step index plus 1, task name, and the name of the function the step belongs to.</param>
        private void TaskInterpreter_OnStepStarted(object sender, Interpreter.EventArguments.StepStartedArgs args)
        {
            if (MapFile != null && MapFile.Opened)
            {
                // StepIndex is zero-based, and the map and window count from 1. Every step commits
                // the full 283959-byte layout.
                MapFile.Data.StepNumber = args.StepIndex + 1;
                MapFile.Commit();
            }
            if (IndicatorWindow != null)
            {
                IndicatorWindow.TaskName = args.TaskName;
                IndicatorWindow.FunctionName = args.FunctionName;
                IndicatorWindow.CurrentStepNumber = args.StepIndex + 1;
                IndicatorWindow.CurrentStepProgress = 0;
                IndicatorWindow.RefreshIndicatorWindow();
            }
        }

        /// <summary>
        /// Stores all variables contained in the Local and function instance scopes to the mmf as JSON.
        /// </summary>
        private void StoreVariablesOnMapFile()
        {
            List<VariablePropertiesOfType> variablePropertiesOfTypes = new List<VariablePropertiesOfType>();
            variablePropertiesOfTypes.AddRange(TaskHost.TaskInterpreter.GetVariablePropertiesInScope(AutoMateVariableScopeType.Local));
            variablePropertiesOfTypes.AddRange(TaskHost.TaskInterpreter.GetVariablePropertiesInScope(AutoMateVariableScopeType.FunctionInstance));

            JArray varArray = new JArray();
            if (variablePropertiesOfTypes.Count > 0)
            {
                foreach (var varPropsOfType in variablePropertiesOfTypes)
                {
                    // Only plain variable entries are stored. Locals come before function-instance
                    // variables, and a name found in both scopes appears twice.
                    if (varPropsOfType is VariablePropertiesOfTypeVariable)
                    {
                        JProperty varJProp = new JProperty(varPropsOfType.Name, varPropsOfType.ValueAsString());
                        // Each variable becomes its own single-property object, e.g.
                        // [{"a":"1"},{"b":"x"}].
                        JObject varJObj = new JObject(varJProp);
                        varArray.Add(varJObj);
                    }
                }
            }

            // When no variable qualifies, Variables keeps whatever it already held.
            if (varArray?.Count > 0)
                MapFile.Data.Variables = varArray.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
