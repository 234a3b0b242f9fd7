using System;

namespace LorriRa
{
    /// <summary>
    /// What the jobs report to and ask of the window that runs them (MainForm implements it).
    /// </summary>
    public interface IUpgradeHost
    {
        /// <summary>Appends one line to the operation log.</summary>
        void Log(string msg);

        /// <summary>Shows the progress percentage (0..100) and a status line.</summary>
        void Progress(int percent, string status);

        /// <summary>True once the user has asked to cancel the running job.</summary>
        bool IsCancelRequested();
    }
}
