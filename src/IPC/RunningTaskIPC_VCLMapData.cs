namespace AutoMate.IPC
{
    /// <summary>
    /// The data to be stored in the memory mapped file
    /// </summary>
    public class RunningTaskIPC_VCLMapData : IRunningTaskIPCData
    {
        /// <summary>
        /// The length all of the data
        /// </summary>
        public const int DataStructureSize = 283959;
        /// <summary>
        /// The maximum allowed length of the command line
        /// </summary>
        public const int CommandLineMaxSize = 4096;
        /// <summary>
        /// The maximum allowed length of the task name
        /// </summary>
        public const int TaskNameMaxSize = 256;
        /// <summary>
        /// The maximum allowed length of the error text
        /// </summary>
        public const int ErrorTextMaxSize = 1024;
        /// <summary>
        /// The maximum allowed length of the error function
        /// </summary>
        public const int ErrorFunctionMaxSize = 1024;
        /// <summary>
        /// The maximum allowed length of the trigger parameter buffer
        /// </summary>
        public const int TriggerParamBufferMaxSize = 32768;
        /// <summary>
        /// The maximum allowed length of the error element xml
        /// </summary>
        public const int StackTraceErrorElementXMLMaxSize = 51400;
        /// <summary>
        /// The maximum allowed length of the variable name/value pairs
        /// </summary>
        public const int VariablesMaxSize = 51400;

        #region Private Backing Store
        // Create backing stores so we can truncate the values if necessary
        private string _CommandLine, _ErrorText, _TaskName, _ErrorFunction, _TriggerParamBuffer, _StackTraceErrorElementXML, _Variables;
        #endregion

        /// <summary>
        /// Is the memory mapped file locked?
        /// </summary>
        public bool IsWriting { get; set; }

        /// <summary>
        /// The PID of the process that ran the child task
        /// </summary>
        public uint ProcessID { get; set; }

        /// <summary>
        /// The requested command
        /// </summary>
        public int Command { get; set; }

        /// <summary>
        /// The method the task used to exit
        /// </summary>
        public AMIPCErrorCodes Erred { get; set; }

        /// <summary>
        /// The step number where processing stopped
        /// </summary>
        public int StepNumber { get; set; }

        /// <summary>
        /// The error code for a task that errored
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Not implemented in VCL Logic
        /// </summary>
        public bool HostedProcessStarted { get; set; }

        /// <summary>
        /// Not implemented in VCL Logic
        /// </summary>
        public bool IsErrorTask { get; set; }

        /// <summary>
        /// Takes the string and truncates it to the defined maximum length. 
        /// </summary>
        /// <param name="value">The string to truncate</param>
        /// <param name="maxLength">The defined maximum allowed length of the value param</param>
        /// <returns>The truncated string</returns>
        public string Truncate(string value, int maxLength)
        {
            // Null and empty values pass through unchanged; longer values keep only their first
            // maxLength chars.
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// The complete command line to be run
        /// </summary>
        public string CommandLine
        {
            get { return _CommandLine; }

            set
            {
                // Each string property keeps at most one char fewer than its slot, so Commit
                // always leaves at least one 0x00 at the end of the slot for the reader. Example:
                // a 5000-char command line is stored as its first 4095 chars.
                _CommandLine = Truncate(value, CommandLineMaxSize - 1);
            }
        }

        /// <summary>
        /// The name of the task
        /// </summary>
        public string TaskName
        {
            get { return _TaskName; }

            set
            {
                // At most 255 chars, so the 256-char slot always ends with 0x00.
                _TaskName = Truncate(value, TaskNameMaxSize - 1);
            }
        }

        /// <summary>
        /// The last known error
        /// </summary>
        public string ErrorText
        {
            get { return _ErrorText; }
            set
            {
                _ErrorText = Truncate(value, ErrorTextMaxSize - 1);
            }
        }

        /// <summary>
        /// The name of the function the error occurred in
        /// </summary>
        public string ErrorFunction
        {
            get { return _ErrorFunction; }
            set
            {
                _ErrorFunction = Truncate(value, ErrorFunctionMaxSize - 1);
            }
        }

        /// <summary>
        /// The string of parameters to pass to triggered tasks for reference in the &lt;TriggerInputs&gt; element
        /// Represented as a string of chars separated by 0x00 in the format "param1=value1"
        /// </summary>
        public string TriggerParamBuffer
        {
            get { return _TriggerParamBuffer; }
            set
            {
                // Read passes the whole 32768-char slot here, so the value keeps its 0x00
                // separators and trailing padding, cut to 32767 chars.
                _TriggerParamBuffer = Truncate(value, TriggerParamBufferMaxSize - 1);
            }
        }

        /// <summary>
        /// For storing the calltrace when an error is encountered
        /// </summary>
        public string StackTraceErrorElementXML
        {
            get { return _StackTraceErrorElementXML; }
            set
            {
                // Capped at 51399 chars; longer call-trace XML is cut at that point whatever its
                // structure.
                _StackTraceErrorElementXML = Truncate(value, StackTraceErrorElementXMLMaxSize - 1);
            }
        }

        public string Variables
        {
            get => _Variables;
            // Holds JSON built by the runtime; text past 51399 chars is dropped, including any
            // closing brackets.
            set => _Variables = Truncate(value, VariablesMaxSize - 1);
        }
    }
}
