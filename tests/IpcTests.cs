/*
 * Exercises the shared-memory map between a parent that creates a named map and a child that opens
 * the same name. Data is edited locally, Commit writes it into the map, and Read refreshes the
 * reader's Data. Other cases check that the fixed-size string slots truncate, and how
 * GetTriggerParameters splits the zero-separated trigger buffer. Each case uses a fresh map name
 * so maps from different cases cannot meet.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using AutoMate.IPC;
using Xunit;

namespace AutoMate.Tests
{
    public class IpcTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes.
        /// </summary>
        private static string NewMapName() => "IpcTests" + Guid.NewGuid().ToString("N");

        [Fact]
        public void CreateThenOpenAndReadRoundTripsEveryField()
        {
            string name = NewMapName();
            RunningTaskIPC_VCLMapFile parent = new RunningTaskIPC_VCLMapFile(name);
            parent.Create();
            RunningTaskIPC_VCLMapFile child = new RunningTaskIPC_VCLMapFile(name);
            child.Open();
            // A child reading a freshly created map sees Success in Erred before anything has been
            // committed.
            child.Read();
            Assert.Equal(AMIPCErrorCodes.Success, child.Data.Erred);
            // The edits below reach the child only through the parent's Commit followed by the
            // child's Read.
            IRunningTaskIPCData sent = parent.Data;
            sent.IsWriting = true;
            sent.CommandLine = "task.xml /q";
            sent.ProcessID = 4321;
            sent.Command = 7;
            sent.Erred = AMIPCErrorCodes.Fail;
            sent.TaskName = "Greeting";
            sent.StepNumber = 3;
            sent.ErrorCode = 42;
            sent.HostedProcessStarted = true;
            sent.IsErrorTask = true;
            sent.ErrorText = "broken";
            sent.ErrorFunction = "Main";
            sent.TriggerParamBuffer = "a=1\0";
            sent.StackTraceErrorElementXML = "<ErrorStack/>";
            sent.Variables = "[{\"a\":\"1\"}]";
            parent.Commit();

            child.Read();
            IRunningTaskIPCData got = child.Data;
            Assert.True(child.Opened);
            Assert.True(got.IsWriting);
            // Strings read back may carry '\0' padding from their fixed slots, so they are trimmed
            // before comparing.
            Assert.Equal("task.xml /q", got.CommandLine.TrimEnd('\0'));
            Assert.Equal(4321u, got.ProcessID);
            Assert.Equal(7, got.Command);
            Assert.Equal(AMIPCErrorCodes.Fail, got.Erred);
            Assert.Equal("Greeting", got.TaskName.TrimEnd('\0'));
            Assert.Equal(3, got.StepNumber);
            Assert.Equal(42, got.ErrorCode);
            Assert.True(got.HostedProcessStarted);
            Assert.True(got.IsErrorTask);
            Assert.Equal("broken", got.ErrorText.TrimEnd('\0'));
            Assert.Equal("Main", got.ErrorFunction.TrimEnd('\0'));
            Assert.Equal("a=1", got.TriggerParamBuffer.TrimEnd('\0'));
            Assert.Equal("<ErrorStack/>", got.StackTraceErrorElementXML.TrimEnd('\0'));
            Assert.Equal("[{\"a\":\"1\"}]", got.Variables.TrimEnd('\0'));
            child.Close();
            parent.Close();
            // Close clears Opened.
            Assert.False(parent.Opened);
        }

        [Fact]
        public void SettersKeepOneCharLessThanEachSlot()
        {
            // The setters are exercised on a bare data object, with no map behind it.
            RunningTaskIPC_VCLMapData data = new RunningTaskIPC_VCLMapData();
            var slots = new (Action<string> Set, Func<string> Get, int Size)[]
            {
                (v => data.CommandLine = v, () => data.CommandLine, RunningTaskIPC_VCLMapData.CommandLineMaxSize),
                (v => data.TaskName = v, () => data.TaskName, RunningTaskIPC_VCLMapData.TaskNameMaxSize),
                (v => data.ErrorText = v, () => data.ErrorText, RunningTaskIPC_VCLMapData.ErrorTextMaxSize),
                (v => data.ErrorFunction = v, () => data.ErrorFunction, RunningTaskIPC_VCLMapData.ErrorFunctionMaxSize),
                (v => data.TriggerParamBuffer = v, () => data.TriggerParamBuffer, RunningTaskIPC_VCLMapData.TriggerParamBufferMaxSize),
                (v => data.StackTraceErrorElementXML = v, () => data.StackTraceErrorElementXML, RunningTaskIPC_VCLMapData.StackTraceErrorElementXMLMaxSize),
                (v => data.Variables = v, () => data.Variables, RunningTaskIPC_VCLMapData.VariablesMaxSize),
            };
            foreach (var slot in slots)
            {
                // The text is Size+1 chars, and the setter keeps only the first Size-1. For a
                // 256-char slot that is 255 chars, leaving room for a terminating zero. Short
                // values pass through unchanged and null stays null.
                string longText = "x" + new string('y', slot.Size);
                slot.Set(longText);
                Assert.Equal(longText.Substring(0, slot.Size - 1), slot.Get());
                slot.Set("short");
                Assert.Equal("short", slot.Get());
                slot.Set(null);
                Assert.Null(slot.Get());
            }
        }

        [Fact]
        public void GetTriggerParametersParsesSegmentsBetweenZeroChars()
        {
            RunningTaskIPC_VCLMapFile map = new RunningTaskIPC_VCLMapFile(NewMapName());
            map.Create();
            // The segments are "a=1", an empty one, "flag", "c=2=3" and "d=4". The expected result
            // skips the empty segment, gives flag an empty value, and leaves out c=2=3.
            map.Data.TriggerParamBuffer = "a=1\0\0flag\0c=2=3\0d=4\0";
            map.Commit();
            map.Read();

            Dictionary<string, string> parameters = map.GetTriggerParameters();

            map.Close();
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["flag"] = "", ["d"] = "4" }, parameters);
        }

        [Fact]
        public void GetTriggerParametersParsesAFinalSegmentWithoutZeroChar()
        {
            // The setter always leaves room for a 0x00, so another writer fills the whole slot.
            string name = NewMapName();
            RunningTaskIPC_VCLMapFile map = new RunningTaskIPC_VCLMapFile(name);
            map.Create();
            // The prefix "a=1\0last=" is 9 chars, so the 'v' padding makes the text exactly
            // TriggerParamBufferMaxSize chars long, with no terminating zero.
            string slot = "a=1\0last=" + new string('v', RunningTaskIPC_VCLMapData.TriggerParamBufferMaxSize - 9);
            // This writes straight into the map, bypassing the setter, which would cut the text
            // one char short.
            using (MemoryMappedFile raw = MemoryMappedFile.OpenExisting(name))
            using (MemoryMappedViewAccessor accessor = raw.CreateViewAccessor())
                accessor.WriteArray(TriggerSlotOffset, slot.ToCharArray(), 0, slot.Length);
            map.Read();

            Dictionary<string, string> parameters = map.GetTriggerParameters();

            Assert.Equal("1", parameters["a"]);
            // The value of last runs to the end of the slot.
            Assert.Equal(slot.Substring(9), parameters["last"]);
            map.Close();
        }

        /// <summary>
        /// Bytes before the trigger slot: IsWriting, CommandLine, three ints, TaskName, two ints,
        /// two bools, ErrorText and ErrorFunction.
        /// </summary>
        private const int TriggerSlotOffset = 1 + 4096 * 2 + 12 + 256 * 2 + 8 + 2 + 1024 * 2 * 2;
    }
}
