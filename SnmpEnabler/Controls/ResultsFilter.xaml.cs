/*
 * Shows a live log of ProcessLogEntry items while a run is going, then, when a ProcessFinished
 * entry arrives, replaces the log with the last entry seen for each IP and turns on filtering and
 * export. Add feeds two stores: the bound showedItems list and the per-IP dictionary
 * lastMessagesForIp, which becomes allItems at the finish. The filter radio buttons and the export
 * link read only from allItems, so they give results only after a finish. ClearAll resets all of
 * this state for a new run.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SnmpEnabler.Controls.Helpers;
using SnmpEnablerEngine;

namespace SnmpEnabler.Controls
{
	public partial class ResultsFilter : UserControl
	{
		private static readonly string _logContext = "InstallationFilesSpecifier";

		/// <summary>
		/// Set once on Loaded to whichever window was active then; it stays null if none was
		/// active, and the export dialog then opens without an owner.
		/// </summary>
		private Window _parentWindow;

		#region ItemSelected Event

		/// <summary>
		/// Receives the list box SelectedIndex, which is -1 when the selection is cleared.
		/// </summary>
		public delegate void ItemSelectedHandler(int index);

		public event ItemSelectedHandler ItemSelected;

		#endregion

		#region Dependency Properties

		/// <summary>
		/// Defaults to false; Add sets it true only when a finished run produced at least one entry
		/// with an IP.
		/// </summary>
		public static readonly DependencyProperty IsFilteringAviableProperty = DependencyProperty.Register("IsFilteringAviable", typeof(bool), typeof(ResultsFilter), new PropertyMetadata(false));

		#endregion

		#region Property definition

		/// <summary>
		/// The list box shows this collection directly, so it holds either the running log or the
		/// current filtered view.
		/// </summary>
		ObservableCollection<ProcessLogEntry> showedItems = new ObservableCollection<ProcessLogEntry>();

		public ObservableCollection<ProcessLogEntry> Items
		{
			get
			{
				return showedItems;
			}
		}



		/// <summary>
		/// The per-IP snapshot taken at the finish; it is empty before any ProcessFinished entry.
		/// </summary>
		List<ProcessLogEntry> allItems = new List<ProcessLogEntry>();
		public bool IsItemsSelected { get; set; }

		/// <summary>
		/// Keyed by IP, and a later entry for the same IP replaces the earlier one, so each IP
		/// keeps only its latest status.
		/// </summary>
		Dictionary<string, ProcessLogEntry> lastMessagesForIp = new Dictionary<string, ProcessLogEntry>();

		public List<string> FailedIps
		{
			get
			{
				// Picks entries with any of five failure statuses; since allItems comes from the
				// dictionary, each IP appears at most once.
				IEnumerable<string> failedIps = allItems.Where(failedIpsEntries => failedIpsEntries.Status == ProcessLogStatus.LoginFailed || failedIpsEntries.Status == ProcessLogStatus.ConfiguringFailed || failedIpsEntries.Status == ProcessLogStatus.StartingFailed || failedIpsEntries.Status == ProcessLogStatus.Failed || failedIpsEntries.Status == ProcessLogStatus.NotResponding).Select(failedIpsEntries => failedIpsEntries.IP);
				List<string> failedIPs = new List<string>(failedIps);

				return failedIPs;
			}
		}

		public List<string> SelectedIps
		{
			get
			{
				IEnumerable<ProcessLogEntry> selectedItem = lbxResultsContainer.SelectedItems.Cast<ProcessLogEntry>();
				// Drops entries whose IP is exactly the empty string, such as general notes.
				IEnumerable<string> selectedItemList = selectedItem.Where(sItems => sItems.IP != string.Empty).Select(sItems => sItems.IP);
				List<string> selectedIPs = new List<string>(selectedItemList);

				return selectedIPs;
			}
		}

		#endregion

		#region Property

		public bool IsFilteringAviable
		{
			get { return (bool)GetValue(IsFilteringAviableProperty); }
			set { SetValue(IsFilteringAviableProperty, value); }
		}

		#endregion

		#region CTOR

		public ResultsFilter()
		{
			InitializeComponent();
			rbFilterAll.IsChecked = true;
			lbxResultsContainer.DataContext = showedItems;
			System.Windows.Data.Binding searchBindings = new System.Windows.Data.Binding();
			// A Binding with no path binds ItemsSource to the DataContext itself, so changes to
			// showedItems appear in the list.
			lbxResultsContainer.SetBinding(ItemsControl.ItemsSourceProperty, searchBindings);

            this.Loaded += new RoutedEventHandler(ResultsFilter_Loaded);
		}

        #endregion

        #region Control Events

        void ResultsFilter_Loaded(object sender, RoutedEventArgs e)
        {
            GetParentWindow();
        }

		#endregion

		#region Public Methods

		/// <summary>
		/// Adds the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		public void Add(ProcessLogEntry item)
		{
			// The entry is shown before the finish check, so a ProcessFinished entry appears until
			// the snapshot replaces the list.
			showedItems.Add(item);
			AddLastMessageForIp(item);


			if (item.Status == ProcessLogStatus.ProcessFinished)
			{
				// The dictionary is not cleared here, so IPs from earlier runs stay in the
				// snapshot until ClearAll.
				allItems.Clear();

				if (lastMessagesForIp.Count > 0)
				{
					allItems.AddRange(lastMessagesForIp.Values);
					ProcessLogsForDisplaying();


					gdButtonsContainer.IsEnabled = true;
					tblExportResults.IsEnabled = true;


					IsFilteringAviable = true;
				}
				else
				{
					gdButtonsContainer.IsEnabled = false;
					tblExportResults.IsEnabled = false;
					IsFilteringAviable = false;

					// Trims the log when no IP entries exist. For example, [A,B,C,D] becomes
					// [B,C,D] after RemoveAt(0), then [B,D] after RemoveAt(1). If the first
					// remaining item is an IP-less note saying "Canceling...", its text becomes
					// "Canceled" and it moves to the end. Any exception here is ignored.
					if (showedItems.Count >= 3)
					{
						try
						{
							showedItems.RemoveAt(0);
							showedItems.RemoveAt(1);

							if (string.IsNullOrEmpty(showedItems[0].IP) && showedItems[0].Status == ProcessLogStatus.Note && showedItems[0].Message == "Canceling...")
							{
								ProcessLogEntry item1 = showedItems[0];
								item1.Message = "Canceled";
								showedItems.RemoveAt(0);
								showedItems.Add(item1);
							}
						}
						catch
						{
						}
					}
				}
			}

			ScrollToEnd();
		}

		/// <summary>
		/// Clears this instance.
		/// </summary>
		public void ClearAll()
        {
			rbFilterAll.IsChecked = true;
            tblExportResults.IsEnabled = false;
            gdButtonsContainer.IsEnabled = false;
            lastMessagesForIp.Clear();
            IsFilteringAviable = false;
            showedItems.Clear();
			allItems.Clear();

			App.Log.Debug(_logContext, "Clearing results");
		}

		#endregion

		#region Private Methods

		public void SetFocus()
		{
			Focus();
			lbxResultsContainer.Focus();
		}

		/// <summary>
		/// Scroll result list box to end.
		/// </summary>
		private void ScrollToEnd()
		{
			// Lists of six or fewer items are not scrolled; with seven, it scrolls to index 6.
			if (lbxResultsContainer.Items.Count > 6)
			{
				var itemToScroll = lbxResultsContainer.Items[lbxResultsContainer.Items.Count - 1];
				lbxResultsContainer.ScrollIntoView(itemToScroll);
			}
		}

		/// <summary>
		/// Results filter radio buttons click handler
		/// </summary>
		/// <param name="sender">Object sender</param>
		/// <param name="e">Event data</param>
		private void rbResultsFilter_Click(object sender, RoutedEventArgs e)
		{
			// The button's Tag is parsed into a FilterType, ignoring case; a Tag that names no
			// FilterType makes Enum.Parse throw. Every branch makes the same call, so the result
			// depends only on ResultsFilteringHelper.
			FilterType selectedFilterType = (FilterType)Enum.Parse(typeof(FilterType), ((Control)sender).Tag.ToString(), true);
			App.Log.Debug(_logContext, "Filtering results");

			switch (selectedFilterType)
			{
				case FilterType.All:
					IEnumerable<ProcessLogEntry> allFilteredItems = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(allFilteredItems);
					break;

				case FilterType.FailedOnly:
					IEnumerable<ProcessLogEntry> filteredFailedResults = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(filteredFailedResults);
					break;

				case FilterType.LoginFailed:
					IEnumerable<ProcessLogEntry> filteredLoginResults = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(filteredLoginResults);
					break;

				case FilterType.NotResponding:
					IEnumerable<ProcessLogEntry> filteredNotRespondingItems = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(filteredNotRespondingItems);
					break;

                case FilterType.ConfiguringFailed:
				    	IEnumerable<ProcessLogEntry> filteredConfigFailedResults = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(filteredConfigFailedResults);
					break;

				case FilterType.StarttingFailed:
					IEnumerable<ProcessLogEntry> filteredStartFailedResults = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(filteredStartFailedResults);
					break;

				default:
					IEnumerable<ProcessLogEntry> filteredResults = ResultsFilteringHelper.FilterResults(allItems, selectedFilterType);
					AddFilteredItems(filteredResults);
					break;
			}
		}

		/// <summary>
		/// Adds the filtered items.
		/// </summary>
		/// <param name="filteredItems">The filtered items.</param>
		private void AddFilteredItems(IEnumerable<ProcessLogEntry> filteredItems)
		{
			// Each filter starts from the argument, which is always built from allItems, so
			// switching filters never narrows an already filtered view.
			showedItems.Clear();
			foreach (ProcessLogEntry entry in filteredItems)
			{
				showedItems.Add(entry);
			}
			ScrollToEnd();
		}

		/// <summary>
		/// Adds the last message for ip to display, in dictionary.
		/// </summary>
		/// <param name="entry">The entry.</param>
		private void AddLastMessageForIp(ProcessLogEntry entry)
		{
			// Entries with a null or empty IP are never tracked, so general notes never reach the
			// final snapshot.
			if (!string.IsNullOrEmpty(entry.IP))
			{
				if (lastMessagesForIp.ContainsKey(entry.IP))
				{
					lastMessagesForIp[entry.IP] = entry;
				}
				else
				{
					lastMessagesForIp.Add(entry.IP, entry);
				}
			}
		}

		/// <summary>
		/// Processes the logs for displaying.
		/// </summary>
		private void ProcessLogsForDisplaying()
		{
			// Only OK entries get a new message. The change is made on the shared entry objects,
			// so it also shows in later filters and in the export.
			foreach (ProcessLogEntry entry in allItems)
			{
				switch (entry.Status)
				{
					case ProcessLogStatus.OK:
						entry.Message = "SNMP service started and configured";
						break;
					case ProcessLogStatus.LoginFailed:
						break;
					case ProcessLogStatus.StartingFailed:
						break;
					case ProcessLogStatus.ConfiguringFailed:
						break;
				}
			}
			// AddFilteredItems copies the entries into showedItems, so allItems itself is not
			// changed by later clears.
			AddFilteredItems(allItems);

		}

		#endregion

		#region Form events

		private void ListBoxItem_MouseEnter(object sender, MouseEventArgs e)
		{
			ListBoxItem listItem = sender as ListBoxItem;

			// The tooltip is built on first hover only; entries without a description get none and
			// are checked again on each hover.
			if (listItem != null && listItem.Content != null && listItem.ToolTip == null)
			{
				//create tool tip
				ProcessLogEntry entry = listItem.Content as ProcessLogEntry;

			    if (entry != null && !string.IsNullOrEmpty(entry.Description))
			    {
			        listItem.ToolTip = new ToolTip();
			        (listItem.ToolTip as ToolTip).Content = entry.Description;
			    }
			}
		}
		private void lbxResultsContainer_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Clearing the selection sets the flag false, and the event is still raised, with -1.
			if (lbxResultsContainer.SelectedIndex > -1)
			{
				IsItemsSelected = true;
			}
			else
			{
				IsItemsSelected = false;
			}
			if (ItemSelected != null)
			{
				ItemSelected(lbxResultsContainer.SelectedIndex);
			}
		}
		private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The export gets the whole snapshot, not the filtered view, so it covers every IP
			// whatever filter is chosen.
			ResultsFilterExportDialog resultsFilterExportDialog = new ResultsFilterExportDialog(allItems);

			resultsFilterExportDialog.Owner = this._parentWindow;

			resultsFilterExportDialog.ShowDialog();
		}

        private void GetParentWindow()
        {
            if (this._parentWindow == null)
            {
                // SingleOrDefault returns null when no window is active at load time.
                this._parentWindow = (from x in App.Current.Windows.Cast<Window>()
                                       where x.IsActive
                                       select x).SingleOrDefault();
            }
        }

		#endregion
	}
}
