/*
 * Runs whole tasks end to end through ExecuteTask.Main. Each run writes a small XML task to a temp
 * file, creates a named map holding the trigger parameters, appends /map and /q, then reads the
 * map back to check Erred, ErrorCode, StepNumber and the Variables JSON. Further cases cover the
 * indicator window, runtime settings, passwords, the shared variable file, logs, temp-file
 * deletion and suspend files. Parallel runs are disabled because the cases share
 * Application.OpenForms, a debug settings file in the base directory, and suspend files in the
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AutoMate.IPC;
using AutoMate.TaskCLIRuntime;
using AutoMate.TaskCLIRuntime.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMate.Tests
{
    /// <summary>
    /// Each run goes through ExecuteTask.Main as the program joins it, with a map made here as a
    /// parent would (under Mono the map is seen only inside this process).
    /// </summary>
    public class RunTaskTests
    {
        /// <summary>
        /// Sets greeting from the who variable, so the result shows which source supplied who.
        /// </summary>
        private const string Greeting = "<set name='greeting' value='Hello %who%'/>";

        private static string Task(string steps, string password = "")
        {
            string file = Temp(".xml");
            // Every step is wrapped in one function named Main, so any error reports the function
            // Main and steps are counted from 1 inside it.
            File.WriteAllText(file, "<task name='T' password='" + password + "'><function name='Main'>" + steps + "</function></task>");
            return file;
        }

        private static string Temp(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

        /// <summary>
        /// Runs the task file (the first argument) with the switches given, and returns the map as read afterwards.
        /// </summary>
        private static IRunningTaskIPCData Run(string triggers, params string[] args)
        {
            string mapName = "RunTaskTests" + Guid.NewGuid().ToString("N");
            RunningTaskIPC_VCLMapFile map = new RunningTaskIPC_VCLMapFile(mapName);
            map.Create();
            // The triggers are committed before Main runs, so the runtime finds them when it opens
            // the map.
            map.Data.TriggerParamBuffer = triggers;
            map.Commit();
            // /map and /q are appended after the caller's arguments. The map is read only once
            // Main has returned.
            new ExecuteTask().Main(args.Concat(new[] { "/map", mapName, "/q" }).ToArray());
            map.Read();
            map.Close();
            // Data still holds the last Read after Close.
            return map.Data;
        }

        private static void AssertFail(IRunningTaskIPCData data, int code, string text, string function, int step)
        {
            Assert.Equal(AMIPCErrorCodes.Fail, data.Erred);
            Assert.Equal(code, data.ErrorCode);
            Assert.Contains(text, data.ErrorText);
            Assert.Equal(function, data.ErrorFunction.TrimEnd('\0'));
            Assert.Equal(step, data.StepNumber);
        }

        private static string Encrypt(string text, string key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text), keyBytes = Encoding.UTF8.GetBytes(key);
            // Each UTF-8 byte is XORed with the key bytes in turn and repeated as needed. With key
            // "id7", bytes 0 and 3 both use 'i'. The result is then Base64-encoded.
            return Convert.ToBase64String(data.Select((b, i) => (byte)(b ^ keyBytes[i % keyBytes.Length])).ToArray());
        }

        [Fact]
        public void ASuccessfulRunReturnsTheVariablesAsJson()
        {
            IRunningTaskIPCData data = Run("", Task(Greeting), "who=World", "/s");

            Assert.Equal(AMIPCErrorCodes.Success, data.Erred);
            // A run that completes reports StepNumber -1.
            Assert.Equal(-1, data.StepNumber);
            // Variables come back as a JSON array of one-pair objects, in creation order: the
            // command-line who first, then the greeting that was set.
            Assert.Equal("[{\"who\":\"World\"},{\"greeting\":\"Hello World\"}]", data.Variables.TrimEnd('\0'));
        }

        [Fact]
        public void TriggerInputsComeFromTheMapFirstValueWinningUpToADoubleZero()
        {
            // who=Map is taken and WHO=Other is ignored, so the first value wins without regard to
            // case. eq=1=2 splits at the first '='. After "\0\0", late=x is never read.
            IRunningTaskIPCData data = Run("who=Map\0WHO=Other\0eq=1=2\0\0late=x\0", Task(Greeting), "/s");

            Assert.Equal("[{\"who\":\"Map\"},{\"eq\":\"1=2\"},{\"greeting\":\"Hello Map\"}]", data.Variables.TrimEnd('\0'));
        }

        [Fact]
        public void AFailingStepReturnsItsErrorAndStack()
        {
            IRunningTaskIPCData data = Run("", Task(Greeting + "<fail code='42' message='%greeting% broke'/>"), "who=x", "/s");

            // The fail step is step 2. Its message expands %greeting% before it lands in
            // ErrorText.
            AssertFail(data, 42, "Hello x broke", "Main", 2);
            Assert.Contains("StepNumber=\"2\"", data.StackTraceErrorElementXML);
        }

        [Fact]
        public void AStopStepReturnsStop()
        {
            // The run ends at the stop step, step 2, and the second set is not run.
            IRunningTaskIPCData data = Run("", Task(Greeting + "<stop/>" + Greeting), "/s");

            Assert.Equal(AMIPCErrorCodes.Stop, data.Erred);
            Assert.Equal(2, data.StepNumber);
        }

        [Fact]
        public void TheIndicatorWindowsStopTaskLinkStopsTheTask()
        {
            // Polls the open forms every 50 ms until a stoppable indicator appears. It then calls
            // LinkLabel's protected OnLinkClicked through reflection on the window's own thread
            // via BeginInvoke, as a click would.
            Thread clicker = new Thread(() =>
            {
                RunningTaskIndicatorWindow window;
                while ((window = Application.OpenForms.OfType<RunningTaskIndicatorWindow>().FirstOrDefault(w => w.ShowStopTask)) == null)
                    Thread.Sleep(50);
                LinkLabel link = window.Controls.OfType<LinkLabel>().Single();
                MethodInfo onLinkClicked = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);
                window.BeginInvoke((Action)(() => onLinkClicked.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) })));
            });
            clicker.Start();

            // There is no /s here, so the window is shown. The 30-second wait means only the stop
            // link ends the run promptly.
            IRunningTaskIPCData data = Run("", Task("<wait seconds='30'/>"), "/stoppable");

            Assert.Equal(AMIPCErrorCodes.Stop, data.Erred);
            Assert.Equal(1, data.StepNumber);
        }

        [Fact]
        public void TheIndicatorWindowShowsTheRunAndStacksAboveTheLastOne()
        {
            RunningTaskIndicatorWindow[] windows = new RunningTaskIndicatorWindow[2];
            for (int i = 0; i < 2; i++)
            {
                // The forms open before the run are recorded so Except can single out the new
                // window.
                var before = Application.OpenForms.OfType<RunningTaskIndicatorWindow>().ToList();
                // The 1.2-second wait makes the elapsed time read 0:00:01. The window is still
                // open after Main returns.
                Run("", Task(Greeting + "<wait seconds='1.2'/>"));
                Application.DoEvents();
                windows[i] = Application.OpenForms.OfType<RunningTaskIndicatorWindow>().Except(before).Single();
            }

            // The second window's top equals the first window's top minus the second window's
            // height, so it sits directly above the first.
            Assert.Equal(windows[0].Top - windows[1].Height, windows[1].Top);
            Assert.Equal("Automate 2022 Task Indicator", windows[1].Text);
            // Subset only requires that these texts all appear among the labels. Step 2 is the
            // wait.
            Assert.Subset(windows[1].Controls.OfType<Label>().Select(label => label.Text).ToHashSet(),
                new HashSet<string> { "Running Automate 2022: T", "Function Name: Main", "Task Step 2: 100% Complete", "Time Elapsed: 0:00:01" });
        }

        [Fact]
        public void RuntimeSettingsCanHideTheIndicatorWindow()
        {
            string settings = Temp(".xml");
            // The settings file hides the window even though /s is not given.
            File.WriteAllText(settings, "<TaskServicePreferencesConstruct><ShowRunningTaskWindow>false</ShowRunningTaskWindow></TaskServicePreferencesConstruct>");
            int windows = Application.OpenForms.OfType<RunningTaskIndicatorWindow>().Count();

            IRunningTaskIPCData data = Run("", Task(Greeting), "/settings", settings);

            Assert.Equal(AMIPCErrorCodes.Success, data.Erred);
            Assert.Equal(windows, Application.OpenForms.OfType<RunningTaskIndicatorWindow>().Count());
        }

        [Fact]
        public void HostFailuresReturnCode999()
        {
            // The cases are a task file that does not exist, a settings file that does not exist,
            // and a non-numeric wait. Each reports code 999, an empty function and step -1.
            AssertFail(Run("", Temp(".xml"), "/s"), 999, "Could not find", "", -1);
            AssertFail(Run("", Task(Greeting), "/s", "/settings", Temp(".xml")), 999, "fatal exception", "", -1);
            AssertFail(Run("", Task("<wait seconds='soon'/>"), "/s"), 999, "fatal exception", "", -1);
        }

        [Fact]
        public void PasswordsAreDecryptedWithTheInstanceId()
        {
            string task = Task(Greeting, "pw");

            // With task password "pw" and key "id7", the plaintext 12345pw is accepted and 12345no
            // is rejected.
            Assert.Equal(AMIPCErrorCodes.Success, Run("", task, "/s", "/instanceid", "id7", "/password", Encrypt("12345pw", "id7")).Erred);
            AssertFail(Run("", task, "/s", "/instanceid", "id7", "/password", Encrypt("12345no", "id7")), 999, "password", "", -1);
        }

        [Fact]
        public void TheSharedVariableFileIsRestoredAndSaved()
        {
            string variableFile = Temp(".txt");
            // The variable file is UTF-16 with one name=value line per variable.
            File.WriteAllText(variableFile, "visits=1" + Environment.NewLine, Encoding.Unicode);

            IRunningTaskIPCData data = Run("", Task("<set name='visits' value='%visits%+'/>"), "/s", "/variablefile", variableFile);

            Assert.Equal("[{\"visits\":\"1+\"}]", data.Variables.TrimEnd('\0'));
            // The run read visits=1, appended '+', and wrote the new value back in the same
            // encoding.
            Assert.Equal(new[] { "visits=1+" }, File.ReadAllLines(variableFile, Encoding.Unicode));
        }

        [Fact]
        public void TheInstanceLogNamesTheInstance()
        {
            string log = Temp(".log");

            Run("", Task(Greeting), "/s", "/log", log, "/instanceid", "id9");

            string[] lines = File.ReadAllLines(log);
            // Three log lines are expected, each naming instance id9, and the last reports
            // Success.
            Assert.Equal(3, lines.Length);
            Assert.All(lines, line => Assert.Contains("instance id9", line));
            Assert.Contains("Success", lines[2]);
        }

        [Fact]
        public void TheDebugLogHidesThePassword()
        {
            // The debug settings file is looked up next to the program. It is deleted in finally
            // so later runs do not write debug output.
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoMateDebugSettings.xml");
            string debugLog = Temp(".log");
            File.WriteAllText(settings, "<AutoMateDebugSettings><TaskHost Enabled='true' OutputToDebugFile='true' OutputDebugFilename='" + debugLog + "'/></AutoMateDebugSettings>");
            try
            {
                Run("", Task(Greeting), "/s", "/Password", "secret");
            }
            finally
            {
                File.Delete(settings);
            }

            string text = File.ReadAllText(debugLog);
            // The value after /Password is replaced by <hidden>. The logged command line includes
            // the appended /map.
            Assert.Contains("/Password <hidden> /map", text);
            Assert.DoesNotContain("secret", text);
            Assert.Contains("***Ended", text);
        }

        [Fact]
        public void ATempTaskFileIsDeletedAfterTheRun()
        {
            string task = Task(Greeting);

            // "/isTemp True" has the runtime delete the task file once it finishes.
            Run("", task, "/s", "/isTemp", "True");

            Assert.False(File.Exists(task));
        }

        [Fact]
        public void ASuspendFileHoldsTheRunUntilItIsRemoved()
        {
            // The suspend file is named after the instance id and placed in the temp folder.
            string suspendFile = Path.Combine(Path.GetTempPath(), "id11.suspend");
            File.WriteAllText(suspendFile, "");
            IRunningTaskIPCData data = null;
            Thread run = new Thread(() => data = Run("", Task("<wait seconds='0.5'/>" + Greeting), "/s", "/instanceid", "id11"));
            run.Start();

            // The run must still be held after 2 seconds while the file exists, then finish within
            // 10 seconds of its removal.
            Assert.False(run.Join(2000));
            File.Delete(suspendFile);
            Assert.True(run.Join(10000));
            Assert.Equal(AMIPCErrorCodes.Success, data.Erred);
        }
    }
}
