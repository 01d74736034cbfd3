/*
 * Read-write fields of one running-task record exposed through IRunningTaskIPC.Data: the process
 * and command line, the current task and step, error details, trigger parameters and variables.
 */
namespace AutoMate.IPC
{
    public interface IRunningTaskIPCData
    {
        bool IsWriting { get; set; }

        string CommandLine { get; set; }

        uint ProcessID { get; set; }

        int Command { get; set; }

        /// <summary>
        /// Typed as AMIPCErrorCodes (Success, Fail or Stop), unlike the plain int ErrorCode below.
        /// </summary>
        AMIPCErrorCodes Erred { get; set; }

        string TaskName { get; set; }

        int StepNumber { get; set; }

        int ErrorCode { get; set; }

        bool HostedProcessStarted { get; set; }

        bool IsErrorTask { get; set; }

        string ErrorText { get; set; }

        string ErrorFunction { get; set; }

        string TriggerParamBuffer { get; set; }

        string StackTraceErrorElementXML { get; set; }

        string Variables { get; set; }
    }

}
