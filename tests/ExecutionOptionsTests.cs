/*
 * Checks ExecutionOptions.CreateFromCommandLine by parsing argument arrays and reading the
 * resulting properties back. The cases cover a full switch set, a relative task path, help given
 * alone, and the faults that must raise an ArgumentException whose message names the problem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.TaskCLIRuntime;
using Xunit;

namespace AutoMate.Tests
{
    public class ExecutionOptionsTests
    {
        [Fact]
        public void AFullCommandLineSetsEveryOption()
        {
            // Switches come in mixed case (/Q, /s, /PASSWORD), so matching must ignore case. The
            // later WHO=Again must overwrite the value of who, and expr=a=b must split only at the
            // first '=', giving the value a=b.
            ExecutionOptions options = ExecutionOptions.CreateFromCommandLine(new[]
            {
                "/tmp/tasks/Greeting.xml", "who=World", "/Q", "/s", "/PASSWORD", "secret", "/prompt", "/map", "Map1",
                "/instanceid", "id1", "/settings", "settings.xml", "/variablefile", "vars.txt", "/log", "run.log",
                "/stoppable", "/isTemp", "True", "WHO=Again", "expr=a=b"
            });

            Assert.Equal("/tmp/tasks/Greeting.xml", options.TaskFileToExecute);
            // TaskName drops only the last extension: Greeting.xml gives Greeting, and
            // Greeting.task.xml gives Greeting.task.
            Assert.Equal("Greeting", options.TaskName);
            Assert.Equal(new Dictionary<string, string> { ["who"] = "Again", ["expr"] = "a=b" }, options.VariableNamesAndValues);
            Assert.True(options.Quiet);
            // The /s switch is what sets Hide; without it the value stays Undefined.
            Assert.Equal(LocalShowRunningTaskIndicatorWindow_t.Hide, options.ShowRunningTaskIndicatorWindow);
            Assert.Equal("secret", options.EncryptedTaskPassword);
            Assert.True(options.PromptForPassword);
            Assert.Equal("Map1", options.MapFileName);
            Assert.Equal("id1", options.InstanceId);
            Assert.Equal("settings.xml", options.SettingsFile);
            Assert.Equal("vars.txt", options.VariableFile);
            // /log both turns instance logging on and takes the next argument as the log file.
            Assert.True(options.InstanceLogging);
            Assert.Equal("run.log", options.InstanceLogFile);
            Assert.True(options.TaskIsStoppable);
            Assert.False(options.ShowHelp);
        }

        [Fact]
        public void ARelativeTaskFileBecomesAFullPathAndTheWindowInheritsWithoutS()
        {
            ExecutionOptions options = ExecutionOptions.CreateFromCommandLine(new[] { "Greeting.task.xml" });

            // A relative task file is resolved against the current directory.
            Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "Greeting.task.xml"), options.TaskFileToExecute);
            Assert.Equal("Greeting.task", options.TaskName);
            // With no /s on the command line, the window setting is left Undefined.
            Assert.Equal(LocalShowRunningTaskIndicatorWindow_t.Undefined, options.ShowRunningTaskIndicatorWindow);
            Assert.False(options.InstanceLogging);
        }

        [Fact]
        public void HelpNeedsNoTaskFile()
        {
            // "/?" is accepted even though no task file is given.
            Assert.True(ExecutionOptions.CreateFromCommandLine(new[] { "/?" }).ShowHelp);
        }

        [Theory]
        [InlineData("No task file", "/q")]
        [InlineData("second task file was given: other.xml", "task.xml", "other.xml")]
        [InlineData("Unknown switch /bogus", "task.xml", "/bogus")]
        [InlineData("/map needs a value", "task.xml", "/map")]
        public void FaultsThrowWithAMessageNamingThem(string expected, params string[] args)
        {
            // The message is matched as a case-insensitive substring, so each case needs only a
            // fragment of it.
            Exception fault = Assert.Throws<ArgumentException>(() => ExecutionOptions.CreateFromCommandLine(args));

            Assert.Contains(expected, fault.Message, StringComparison.OrdinalIgnoreCase);
        }
    }
}
