// Stand-in for the task model and its reader (AutoMate.Tasks, AutoMate.Tasks.Serializers), in the
// stand-in's own plain format:
// <task name="Greeting" password="optional"><function name="Main"> steps </function></task>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AutoMate.Utilities.v11;

namespace AutoMate.Tasks
{
    public class Task
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public bool AMLIsEncrypted => !string.IsNullOrEmpty(Password);
        public string FunctionName { get; set; }
        public List<XElement> Steps { get; set; }
    }
}

namespace AutoMate.Tasks.Serializers
{
    public interface ITaskReader : IDisposable
    {
        Task ReadRuntime(Uri taskFile, PluginCoordinator plugins);
    }

    public static class TaskSerializer
    {
        public static ITaskReader DefaultReader => new TaskReader();

        private class TaskReader : ITaskReader
        {
            public Task ReadRuntime(Uri taskFile, PluginCoordinator plugins)
            {
                XElement root = XElement.Load(taskFile.LocalPath);
                XElement function = root.Element("function");
                if (root.Name != "task" || function == null)
                    throw new FormatException(taskFile.LocalPath + " is not a task file: a <task> holding a <function> is expected.");
                return new Task
                {
                    Name = (string)root.Attribute("name"),
                    Password = (string)root.Attribute("password"),
                    FunctionName = (string)function.Attribute("name"),
                    Steps = function.Elements().ToList()
                };
            }

            public void Dispose()
            {
            }
        }
    }
}
