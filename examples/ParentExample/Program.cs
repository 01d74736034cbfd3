using System;
using System.Linq;
using AutoMate.IPC;
using AutoMate.TaskCLIRuntime;

namespace ParentExample
{
    /// <summary>
    /// The parent's side of a run: creates the map, puts its name=value arguments in as trigger
    /// inputs, runs the task, then reads the outcome back. Under Mono a named memory map is seen only
    /// inside the process that made it, so the runtime runs in this process.
    /// Usage: ParentExample.exe TASKFILE [name=value ...] [runtime switches ...]; the name=value
    /// arguments before the first switch are the trigger inputs.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string mapName = "ParentExample" + Guid.NewGuid().ToString("N");
            RunningTaskIPC_VCLMapFile map = new RunningTaskIPC_VCLMapFile(mapName);
            map.Create();
            // Trigger inputs are "name=value" entries, each ended by 0x00.
            map.Data.TriggerParamBuffer = string.Concat(args.Skip(1).TakeWhile(arg => !arg.StartsWith("/")).Select(arg => arg + "\0"));
            map.Commit();

            new ExecuteTask().Main(new[] { args[0], "/map", mapName }.Concat(args.Skip(1).SkipWhile(arg => !arg.StartsWith("/"))).ToArray());

            map.Read();
            // Each text field comes back as its whole slot, padded with 0x00.
            Console.WriteLine("Erred: " + map.Data.Erred);
            Console.WriteLine("ErrorCode: " + map.Data.ErrorCode);
            Console.WriteLine("ErrorText: " + map.Data.ErrorText.TrimEnd('\0'));
            Console.WriteLine("ErrorFunction: " + map.Data.ErrorFunction.TrimEnd('\0'));
            Console.WriteLine("StepNumber: " + map.Data.StepNumber);
            Console.WriteLine("Variables: " + map.Data.Variables.TrimEnd('\0'));
            map.Close();
        }
    }
}
