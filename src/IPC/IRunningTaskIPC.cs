/*
 * Contract for a running-task channel: create or open, read, commit, close, plus its data record
 * and trigger parameters.
 */
using System.Collections.Generic;

namespace AutoMate.IPC
{
    public interface IRunningTaskIPC
    {
        void Create();

        void Open();

        void Read();

        void Commit();

        void Close();

        bool Opened { get; }

        IRunningTaskIPCData Data { get; }

        Dictionary<string, string> GetTriggerParameters();
    }
}
