namespace AutoMate.IPC
{
    //used to track how a CLI process has exited, if there is an error or an expected stop.
    public enum AMIPCErrorCodes
    {
        /// <summary>
        /// Exit outcome of a CLI process shared over IPC; Stop marks a requested stop rather than a
        /// failure.
        /// </summary>
        Success = 0,
        Fail = 1,
        Stop = 2,
    }
}
