using System;

namespace SnmpEnablerEngine
{
    /// <summary>
    /// Hands the engine's progress entries to whoever started it
    /// </summary>
    public static class ProcessLogHelper
    {
        /// <summary>
        /// Must be set before the engine runs, because it is invoked directly when logging.
        /// </summary>
        public static Action<ProcessLogEntry> ProcessCallback { get; set; }
    }
}
