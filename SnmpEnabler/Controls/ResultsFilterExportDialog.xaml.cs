/*
 * Lets the user pick a target file and writes the given process log entries to it, one
 * ToExportString line per entry. The browse button only fills the path box and export reads that
 * box, so a typed path works as well. A failed write is logged and shown while the dialog stays
 * open; a successful one closes it with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SnmpEnabler.Controls.BaseCustomWindow;
using SnmpEnablerEngine;

namespace SnmpEnabler.Controls
{
    /// <summary>
    /// Writes the results to a text file, one line each
    /// </summary>
    public partial class ResultsFilterExportDialog : CustomDialogWindow
    {
        private static readonly string _logContext = "ResultsFilterExportDialog";

        private readonly List<ProcessLogEntry> _items;

        public ResultsFilterExportDialog(List<ProcessLogEntry> items)
        {
            InitializeComponent();
            _items = items;
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Text file|*.txt";
            saveFileDialog.FileName = "SnmpEnablerResults.txt";
            if (saveFileDialog.ShowDialog(this) == true)
            {
                tbFilePath.Text = saveFileDialog.FileName;
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            string path = tbFilePath.Text.Trim();
            // A blank or whitespace-only path stops here with a warning, and the dialog stays
            // open.
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show(this, "Please choose the file to export the results to", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // WriteAllLines replaces any existing content of the file, and an empty list
                // leaves an empty file.
                File.WriteAllLines(path, _items.Select(item => item.ToExportString()));
            }
            catch (Exception ex)
            {
                App.Log.Error(_logContext, ex);
                MessageBox.Show(this, "The results could not be written: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
