/*
 * Entry point that passes its command-line arguments unchanged to ExecuteTask.Main.
 */
using System;

namespace AutoMate.TaskCLIRuntime
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            new ExecuteTask().Main(args);
        }
    }
}
