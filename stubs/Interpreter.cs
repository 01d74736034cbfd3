// Stand-in for the task engine (AutoMate.Interpreter with its .API, .Runtime and .EventArguments
// namespaces): runs the steps of a plain task file (see Tasks.cs) on the thread that calls Run,
// raising the events the runtime listens to. Steps: <set name value/>, <wait seconds/>,
// <fail code message/>, <stop/>; any other element fails its step. %name% takes a variable's value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using AutoMate.Constructs.v11;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter.EventArguments;
using AutoMate.Interpreter.Runtime;
using AutoMate.Tasks;
using AutoMate.VariableEngine;

namespace AutoMate.Interpreter.EventArguments
{
    public class TaskStartedArgs : EventArgs
    {
        public string TaskName { get; set; }
    }

    public class StepStartedArgs : EventArgs
    {
        public int StepIndex { get; set; }
        public string TaskName { get; set; }
        public string FunctionName { get; set; }
    }

    public class ProgressChangedArgs : EventArgs
    {
        public int CurrentProgress { get; set; }
    }
}

namespace AutoMate.Interpreter.API
{
    public enum TaskResult
    {
        Unknown,
        Success,
        Error,
        Aborted,
        ExecutionAborted,
        TaskStopped
    }

    public delegate void TaskStartedHandler(object sender, TaskStartedArgs args);

    public delegate void StepStartedHandler(object sender, StepStartedArgs args);

    public delegate void ProgressChangedHandler(object sender, ProgressChangedArgs args);
}

namespace AutoMate.Interpreter.Runtime
{
    public class StackItem
    {
        public string TaskFunctionName { get; set; }
        /// <summary>
        /// Counts from 1.
        /// </summary>
        public int StepNumber { get; set; }
    }

    public class ErrorStack
    {
        public string ErrorText { get; set; }
        public int ErrorCode { get; set; }
        public List<StackItem> StackItems { get; } = new List<StackItem>();

        public string ToXml()
        {
            return new XElement("ErrorStack", new XAttribute("ErrorCode", ErrorCode), new XAttribute("ErrorText", ErrorText),
                StackItems.Select(item => new XElement("StackItem", new XAttribute("TaskFunctionName", item.TaskFunctionName ?? string.Empty), new XAttribute("StepNumber", item.StepNumber))))
                .ToString(SaveOptions.DisableFormatting);
        }
    }
}

namespace AutoMate.Interpreter
{
    public class TaskInterpreter
    {
        private readonly Task task;
        private readonly bool logging;
        private readonly string logFile;
        private readonly Dictionary<string, string> localVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> functionInstanceVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private volatile bool stopRequested;
        private volatile bool suspended;
        private volatile bool hasCompleted;

        /// <summary>
        /// Refuses a password-protected task unless the key is its password.
        /// </summary>
        public TaskInterpreter(Task task, string key, TaskServicePreferencesConstruct settings, List<Variable> variables, bool logging, string logFile)
        {
            if (task.AMLIsEncrypted && task.Password != key)
                throw new UnauthorizedAccessException("The password for task '" + task.Name + "' is not correct.");
            this.task = task;
            this.logging = logging;
            this.logFile = logFile;
            RuntimeSettings = settings ?? new TaskServicePreferencesConstruct();
            foreach (Variable variable in variables)
                localVariables[variable.Name] = variable.DefaultValue;
        }

        public event TaskStartedHandler OnTaskStarted;
        public event StepStartedHandler OnStepStarted;
        public event ProgressChangedHandler OnProgressChanged;

        public TaskServicePreferencesConstruct RuntimeSettings { get; }
        public string InstanceId { get; set; }
        public TaskResult Result { get; private set; } = TaskResult.Unknown;
        public ErrorStack ErrorStack { get; private set; }
        public Exception ProcessorException { get; private set; }
        public bool HasCompleted => hasCompleted;

        public void SetTriggerVariableValues(Dictionary<string, string> triggerValues)
        {
            foreach (KeyValuePair<string, string> trigger in triggerValues)
                localVariables[trigger.Key] = trigger.Value;
        }

        /// <summary>
        /// Reads name=value lines into Local variables; a file not yet written restores nothing.
        /// </summary>
        public void RestoreSharedVariablesFromFile(string file, Encoding encoding, string instanceId)
        {
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file, encoding))
            {
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                    localVariables[parts[0]] = parts[1];
            }
        }

        public void SaveSharedVariables(string file, Encoding encoding, bool overwrite, string instanceId)
        {
            IEnumerable<string> lines = localVariables.Concat(functionInstanceVariables).Select(variable => variable.Key + "=" + variable.Value);
            if (overwrite)
                File.WriteAllLines(file, lines, encoding);
            else
                File.AppendAllLines(file, lines, encoding);
        }

        public List<VariablePropertiesOfType> GetVariablePropertiesInScope(AutoMateVariableScopeType scope)
        {
            Dictionary<string, string> variables = scope == AutoMateVariableScopeType.Local ? localVariables : functionInstanceVariables;
            return variables.Select(variable => (VariablePropertiesOfType)new VariablePropertiesOfTypeVariable(variable.Key, variable.Value)).ToList();
        }

        /// <summary>
        /// Holds the run before its next step, and pauses a wait, while the file
        /// &lt;instanceId&gt;.suspend stands in the temp folder.
        /// </summary>
        public void ProcessSuspendResumeStates(string instanceId)
        {
            suspended = !string.IsNullOrEmpty(instanceId) && File.Exists(Path.Combine(Path.GetTempPath(), instanceId + ".suspend"));
        }

        public void Stop()
        {
            stopRequested = true;
        }

        public void Run()
        {
            try
            {
                Log("task '" + task.Name + "' started");
                OnTaskStarted?.Invoke(this, new TaskStartedArgs { TaskName = task.Name });
                Result = RunSteps();
            }
            catch (Exception exception)
            {
                ProcessorException = exception;
                Result = TaskResult.Error;
            }
            Log("task '" + task.Name + "' ended: " + Result);
            hasCompleted = true;
        }

        private TaskResult RunSteps()
        {
            for (int index = 0; index < task.Steps.Count; index++)
            {
                while (suspended && !stopRequested)
                    Thread.Sleep(50);
                if (stopRequested)
                    return TaskResult.ExecutionAborted;
                XElement step = task.Steps[index];
                Log("step " + (index + 1) + " <" + step.Name + "> in function " + task.FunctionName);
                OnStepStarted?.Invoke(this, new StepStartedArgs { StepIndex = index, TaskName = task.Name, FunctionName = task.FunctionName });
                switch (step.Name.LocalName)
                {
                    case "set":
                        string name = (string)step.Attribute("name");
                        (localVariables.ContainsKey(name) ? localVariables : functionInstanceVariables)[name] = Expand((string)step.Attribute("value"));
                        break;
                    case "wait":
                        if (!Wait(double.Parse((string)step.Attribute("seconds"), CultureInfo.InvariantCulture)))
                            return TaskResult.ExecutionAborted;
                        break;
                    case "fail":
                        return Fail(index, (int)step.Attribute("code"), Expand((string)step.Attribute("message")));
                    case "stop":
                        return TaskResult.TaskStopped;
                    default:
                        return Fail(index, 1, "Unknown step <" + step.Name + ">.");
                }
            }
            return TaskResult.Success;
        }

        /// <summary>
        /// Reports progress as time passes; time suspended does not count. False when stopped.
        /// </summary>
        private bool Wait(double seconds)
        {
            const int tick = 50;
            for (double waited = 0; waited < seconds * 1000;)
            {
                if (stopRequested)
                    return false;
                Thread.Sleep(tick);
                if (suspended)
                    continue;
                waited += tick;
                OnProgressChanged?.Invoke(this, new ProgressChangedArgs { CurrentProgress = (int)Math.Min(100, waited / seconds / 10) });
            }
            return true;
        }

        private TaskResult Fail(int index, int code, string text)
        {
            ErrorStack = new ErrorStack { ErrorText = text, ErrorCode = code };
            ErrorStack.StackItems.Add(new StackItem { TaskFunctionName = task.FunctionName, StepNumber = index + 1 });
            return TaskResult.Error;
        }

        private string Expand(string text)
        {
            return Regex.Replace(text ?? string.Empty, "%([^%]+)%", match =>
                localVariables.TryGetValue(match.Groups[1].Value, out string value) || functionInstanceVariables.TryGetValue(match.Groups[1].Value, out value) ? value : match.Value);
        }

        private void Log(string message)
        {
            if (logging)
                File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} instance {1}: {2}{3}", DateTime.Now, InstanceId, message, Environment.NewLine));
        }
    }
}
