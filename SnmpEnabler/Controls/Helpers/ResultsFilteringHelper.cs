/*
 * Narrows a sequence of process log entries to those matching a chosen filter, either by a named
 * filter type or by a combined status mask, and returns a lazy query over the input. Nothing is
 * enumerated here, so the work runs, and changes to the source are seen, each time the caller
 * enumerates the result.
 */
using System.Collections.Generic;
using System.Linq;
using SnmpEnablerEngine;

namespace SnmpEnabler.Controls.Helpers
{
    internal class ResultsFilteringHelper
    {
        /// <summary>
        /// Named filters map to one status, or to a fixed set of five for FailedOnly; a null source
        /// makes Select or Where throw ArgumentNullException.
        /// </summary>
        public static IEnumerable<ProcessLogEntry> FilterResults(IEnumerable<ProcessLogEntry> unfilteredItems, FilterType filterType)
        {
            IEnumerable<ProcessLogEntry> filteredItems = null;

            switch (filterType)
            {
                // All and the default case return an identity projection, which is a new sequence
                // wrapper rather than the source object itself.
                case FilterType.All:
                    filteredItems = unfilteredItems.Select(processLogEntries => processLogEntries);
                    break;
                case FilterType.FailedOnly:
                    filteredItems = unfilteredItems.Where(processLogEntries =>
                            processLogEntries.Status == ProcessLogStatus.Failed ||
                            processLogEntries.Status == ProcessLogStatus.NotResponding ||
                            processLogEntries.Status == ProcessLogStatus.LoginFailed   ||
                            processLogEntries.Status == ProcessLogStatus.ConfiguringFailed ||
                            processLogEntries.Status == ProcessLogStatus.StartingFailed);
                    break;
                case FilterType.LoginFailed:
                    filteredItems = unfilteredItems.Where(processLogEntries => processLogEntries.Status == ProcessLogStatus.LoginFailed);
                    break;
                case FilterType.NotResponding:
                    filteredItems = unfilteredItems.Where(processLogEntries => processLogEntries.Status == ProcessLogStatus.NotResponding);
                    break;

                case FilterType.ConfiguringFailed:
                    filteredItems = unfilteredItems.Where(processLogEntries => processLogEntries.Status == ProcessLogStatus.ConfiguringFailed);
                    break;
                case FilterType.StarttingFailed:
                    filteredItems = unfilteredItems.Where(processLogEntries => processLogEntries.Status == ProcessLogStatus.StartingFailed);
                    break;
                default:
                    filteredItems = unfilteredItems.Select(processLogEntries => processLogEntries);
                    break;
            }

            return filteredItems;
        }

        public static IEnumerable<ProcessLogEntry> FilterResultsByCombinedFilter(IEnumerable<ProcessLogEntry> unfilteredItems, ProcessLogStatus combinedStatus)
        {
            // Treats ProcessLogStatus as bit flags and keeps an entry when all of its status bits
            // are inside combinedStatus. For example, with combinedStatus = Failed | LoginFailed,
            // an entry whose status is LoginFailed gives LoginFailed & combined = LoginFailed,
            // which equals its status, so it is kept. A status whose numeric value is zero passes
            // any mask.
            IEnumerable<ProcessLogEntry> filteredItems = unfilteredItems.Where(processLogEntries => processLogEntries.Status == (combinedStatus & processLogEntries.Status));

            return filteredItems;
        }
    }
}
