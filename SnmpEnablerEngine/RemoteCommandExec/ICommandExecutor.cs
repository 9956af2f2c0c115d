namespace RemoteCommandExec
{
    /// <summary>
    /// Executes commands on a host. The process started last by RunWithoutWait is the current one.
    /// </summary>
    public interface ICommandExecutor
    {
        bool IsProcessRunning(string processName);

        int Run(string command, string arguments, out string resultMessage);

        /// <summary>
        /// Does not wait. The started command becomes the current process for
        /// IsCurrentProcessRunning and TerminateRemoteProcess.
        /// </summary>
        int RunWithoutWait(string command, string arguments, out string resultMessage);

        bool IsCurrentProcessRunning();

        void TerminateRemoteProcess(out bool succeeded);
    }
}
