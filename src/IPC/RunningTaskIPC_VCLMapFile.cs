using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.IO;
using System.Text;

namespace AutoMate.IPC
{
    /// <summary>
    /// Uses a Memory mapped file to communicate with the parent process
    /// </summary>
    public class RunningTaskIPC_VCLMapFile : IRunningTaskIPC
    {
        /// <summary>
        /// The name of the mmf
        /// </summary>
        public string MapFileName { get; private set; }

        /// <summary>
        /// Returns the map object of <see cref="IRunningTaskIPCData"/>
        /// </summary>
        public IRunningTaskIPCData Data { get { return _Data; } }

        /// <summary>
        /// Has the mmf been opened
        /// </summary>
        public bool Opened { get { return _Opened; } }

        private MemoryMappedFile MapFile = null;

        private IRunningTaskIPCData _Data = new RunningTaskIPC_VCLMapData();

        private bool _Opened = false;

        /// <summary>
        /// Raw trigger slot from the last Read, kept at full length for GetTriggerParameters; null
        /// until Read runs.
        /// </summary>
        private char[] TriggerParameterByteBuffer = null;

        /// <summary>
        /// Create an instance of a memory mapped file to exchange data with the running task host
        /// </summary>
        /// <param name="MapFileName"></param>
        public RunningTaskIPC_VCLMapFile(string MapFileName)
        {
            _Opened = false;
            this.MapFileName = MapFileName;
        }

        ~RunningTaskIPC_VCLMapFile()
        {
            Close();
        }

        /// <summary>
        /// Initialize all the values of the mmf
        /// </summary>
        private void Initialize()
        {
            _Data.IsWriting = false;
            _Data.CommandLine = "";
            _Data.ProcessID = 0;
            _Data.Command = 0;
            _Data.Erred = AMIPCErrorCodes.Success;
            _Data.TaskName = "";
            _Data.StepNumber = 0;
            _Data.ErrorCode = 0;
            _Data.HostedProcessStarted = false;
            _Data.IsErrorTask = false;
            _Data.ErrorText = "";
            _Data.ErrorFunction = "";
            _Data.TriggerParamBuffer = "";
            _Data.StackTraceErrorElementXML = "";
            _Data.Variables = "";
            Commit();
        }

        /// <summary>
        /// Creates a new mmf
        /// </summary>
        public void Create()
        {
            // The size equals the layout Commit writes, with each char slot taking max size × 2
            // bytes of UTF-16: 1 + 8192 + 4 + 4 + 4 + 512 + 4 + 4 + 1 + 1 + 2048 + 2048 + 65536 +
            // 102800 + 102800 = 283959 bytes. Changing a max size or a field, or reordering
            // fields, means changing this constant too. CreateNew fails if a map of this name
            // already exists.
            MapFile = MemoryMappedFile.CreateNew(MapFileName, RunningTaskIPC_VCLMapData.DataStructureSize, MemoryMappedFileAccess.ReadWrite);
            // Initialize commits through MapFile, so it must run after MapFile is set; Opened
            // turns true only once the zeroed layout is written.
            Initialize();
            _Opened = true;
        }

        /// <summary>
        /// Open an existing mmf
        /// </summary>
        public void Open()
        {
            // Opening loads nothing; Read must follow before Data reflects the map.
            MapFile = MemoryMappedFile.OpenExisting(MapFileName, MemoryMappedFileRights.FullControl);
            _Opened = true;
        }

        /// <summary>
        /// Read the contents of the mmf
        /// </summary>
        public void Read()
        {
            if (MapFile != null)
            {
                using (MemoryMappedViewStream aStream = MapFile.CreateViewStream())
                {
                    // Reads must match Commit's order and widths exactly: ReadBoolean takes one
                    // byte and ReadChars(N) takes 2N bytes under UTF-16.
                    BinaryReader Reader = new BinaryReader(aStream, Encoding.Unicode);
                    _Data.IsWriting = Reader.ReadBoolean();
                    // Each slot is read whole, trailing 0x00 padding included; the setter then
                    // cuts it to N-1 chars.
                    _Data.CommandLine = new string(Reader.ReadChars(RunningTaskIPC_VCLMapData.CommandLineMaxSize));
                    _Data.ProcessID = Reader.ReadUInt32();
                    _Data.Command = Reader.ReadInt32();
                    _Data.Erred = (AMIPCErrorCodes)Reader.ReadInt32();
                    _Data.TaskName = new string(Reader.ReadChars(RunningTaskIPC_VCLMapData.TaskNameMaxSize));
                    _Data.StepNumber = Reader.ReadInt32();
                    _Data.ErrorCode = Reader.ReadInt32();
                    _Data.HostedProcessStarted = Reader.ReadBoolean();
                    _Data.IsErrorTask = Reader.ReadBoolean();
                    _Data.ErrorText = new string(Reader.ReadChars(RunningTaskIPC_VCLMapData.ErrorTextMaxSize));
                    _Data.ErrorFunction = new string(Reader.ReadChars(RunningTaskIPC_VCLMapData.ErrorFunctionMaxSize));
                    TriggerParameterByteBuffer = Reader.ReadChars(RunningTaskIPC_VCLMapData.TriggerParamBufferMaxSize);
                    _Data.TriggerParamBuffer = new string(TriggerParameterByteBuffer);
                    _Data.StackTraceErrorElementXML = new string(Reader.ReadChars(RunningTaskIPC_VCLMapData.StackTraceErrorElementXMLMaxSize));
                    _Data.Variables = new string(Reader.ReadChars(RunningTaskIPC_VCLMapData.VariablesMaxSize));
                }
            }
            else
                throw new Exception("MapFile has not been opened or created");
        }

        /// <summary>
        /// Writes the data contained in <see cref="Data"/> to the mmf
        /// </summary>
        public void Commit()
        {
            if (MapFile != null)
            {
                using (MemoryMappedViewStream aStream = MapFile.CreateViewStream())
                {
                    BinaryWriter Writer = new BinaryWriter(aStream, Encoding.Unicode);
                    // Every Commit rewrites the full 283959-byte layout from offset 0.
                    Writer.Write(_Data.IsWriting);
                    // The zero-filled buffer pads the rest of the slot; the copy fits because the
                    // setter already capped the text at N-1 chars.
                    char[] dynamicBuffer = new char[RunningTaskIPC_VCLMapData.CommandLineMaxSize];
                    _Data.CommandLine.CopyTo(0, dynamicBuffer, 0, _Data.CommandLine.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.CommandLineMaxSize);
                    Writer.Write(_Data.ProcessID);
                    Writer.Write(_Data.Command);
                    Writer.Write((Int32)_Data.Erred);
                    dynamicBuffer = new char[RunningTaskIPC_VCLMapData.TaskNameMaxSize];
                    _Data.TaskName.CopyTo(0, dynamicBuffer, 0, _Data.TaskName.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.TaskNameMaxSize);
                    Writer.Write(_Data.StepNumber);
                    Writer.Write(_Data.ErrorCode);
                    Writer.Write(_Data.HostedProcessStarted);
                    Writer.Write(_Data.IsErrorTask);
                    dynamicBuffer = new char[RunningTaskIPC_VCLMapData.ErrorTextMaxSize];
                    _Data.ErrorText.CopyTo(0, dynamicBuffer, 0, _Data.ErrorText.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.ErrorTextMaxSize);
                    dynamicBuffer = new char[RunningTaskIPC_VCLMapData.ErrorFunctionMaxSize];
                    _Data.ErrorFunction.CopyTo(0, dynamicBuffer, 0, _Data.ErrorFunction.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.ErrorFunctionMaxSize);
                    dynamicBuffer = new char[RunningTaskIPC_VCLMapData.TriggerParamBufferMaxSize];
                    _Data.TriggerParamBuffer.CopyTo(0, dynamicBuffer, 0, _Data.TriggerParamBuffer.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.TriggerParamBufferMaxSize);
                    dynamicBuffer = new char[RunningTaskIPC_VCLMapData.StackTraceErrorElementXMLMaxSize];
                    _Data.StackTraceErrorElementXML.CopyTo(0, dynamicBuffer, 0, _Data.StackTraceErrorElementXML.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.StackTraceErrorElementXMLMaxSize);
                    dynamicBuffer = new char[RunningTaskIPC_VCLMapData.VariablesMaxSize];
                    _Data.Variables.CopyTo(0, dynamicBuffer, 0, _Data.Variables.Length);
                    Writer.Write(dynamicBuffer, 0, RunningTaskIPC_VCLMapData.VariablesMaxSize);
                }
            }
            else
                throw new Exception("MapFile has not been opened or created");
        }

        /// <summary>
        /// Releases all resources associated with the mmf
        /// </summary>
        public void Close()
        {
            if (MapFile != null)
            {
                // Close can be called repeatedly, and Opened is cleared even when no map was held.
                MapFile.Dispose();
                MapFile = null;
            }
            _Opened = false;
        }

        /// <summary>
        /// Extracts the complete collection of trigger parameters out of a byte buffer located in shared memory.
        /// &lt;TriggerInputs&gt; elements are embedded in the task xml, and reference these values to pass a variable
        /// from the parent process to the script.
        /// </summary>
        /// <returns>A possibly empty dictionary of of parameters stored in the mmf. Each parameter is represented as a set of chars separated by 0x00</returns>
        public Dictionary<string, string> GetTriggerParameters()
        {
            StringBuilder retVal = new StringBuilder();

            Dictionary<string, string> Result = new Dictionary<string, string>();
            // Needs a prior Read, because the buffer is null until then. Segments between 0x00
            // chars are parsed, and empty segments are skipped.
            for (int i = 0; i < TriggerParameterByteBuffer.Length; i++)
            {
                if (TriggerParameterByteBuffer[i] == 0x00)
                {
                    if (retVal.Length > 0)
                    {
                        // A segment with exactly one '=' becomes a pair, one with no '=' gets an
                        // empty value, and one with more than one '=' is dropped. Example:
                        // "a=1\0b\0c=2=3" gives a = "1" and b = "". A repeated name makes Add
                        // throw.
                        string[] sParams = retVal.ToString().Split('=');
                        if (sParams.Length == 2)
                            Result.Add(sParams[0], sParams[1]);
                        else if (sParams.Length == 1)
                            Result.Add(sParams[0], "");
                        retVal.Clear();
                    }
                    continue;
                }
                retVal.Append(TriggerParameterByteBuffer[i]);
            }
            // A final segment with no trailing 0x00 is parsed the same way.
            if (retVal.Length > 0)
            {
                string[] sParams = retVal.ToString().Split('=');
                if (sParams.Length == 2)
                    Result.Add(sParams[0], sParams[1]);
                else if (sParams.Length == 1)
                    Result.Add(sParams[0], "");
            }
            return Result;
        }

        /// <summary>
        /// Takes the string and truncates it to the defined maximum length. 
        /// </summary>
        /// <param name="value">The string to truncate</param>
        /// <param name="maxLength">The defined maximum allowed length of the value param</param>
        /// <returns>The truncated string</returns>
        private string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
