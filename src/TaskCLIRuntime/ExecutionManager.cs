using AutoMate.Constructs.v11;
using AutoMate.Interpreter;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AutoMate.TaskCLIRuntime
{
    /// <summary>
    /// Hosts the task interpreter for one task file
    /// </summary>
    public class ExecutionManager
    {
        /// <summary>
        /// The interpreter of the loaded task; null until initialized and after disposal
        /// </summary>
        public TaskInterpreter TaskInterpreter { get; private set; }

        /// <summary>
        /// Reads the task file and creates its interpreter; reading and construction errors are let through.
        /// </summary>
        /// <param name="plugins">The plugins to read with; null loads them from the program's folder</param>
        public void InitializeTaskInterpreter(string taskFile, string key, PluginCoordinator plugins, TaskServicePreferencesConstruct settings, List<Variable> variables, bool logging, string logFile)
        {
            using (ITaskReader reader = TaskSerializer.DefaultReader)
            {
                Tasks.Task task = reader.ReadRuntime(new Uri("file://" + taskFile), plugins ?? new PluginCoordinator(AppDomain.CurrentDomain.BaseDirectory));
                TaskInterpreter = new TaskInterpreter(task, key, settings, variables, logging, logFile);
            }
        }

        public void ApplyOptionsToTaskInstance(ExecutionOptions options)
        {
            TaskInterpreter.InstanceId = options.InstanceId;
        }

        /// <summary>
        /// Runs the task on a background thread and returns at once; poll TaskInterpreter.HasCompleted.
        /// </summary>
        public void StartTask()
        {
            new Thread(TaskInterpreter.Run) { IsBackground = true }.Start();
        }

        public void StopExecution()
        {
            TaskInterpreter.Stop();
        }

        public void DisposeTaskInterpreter()
        {
            if (TaskInterpreter != null)
            {
                StopExecution();
                TaskInterpreter = null;
            }
        }
    }
}
