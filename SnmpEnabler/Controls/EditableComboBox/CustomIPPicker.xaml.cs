using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace SnmpEnabler.Controls.EditableComboBox
{
	/// <summary>
    /// Interaction logic for CustomIPPicker.xaml
	/// </summary>
    public partial class CustomIPPicker : UserControl
	{
		#region Private Fields

        private static readonly string _logContext = "CustomIpPicker";
		private ObservableCollection<string> _items = new ObservableCollection<string>();
		/// <summary>
		/// Upper bound on kept entries. AddItem drops the oldest entry (index 0) once the list is
		/// this full.
		/// </summary>
		private int _maxItemCount = 15;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the maximum item count.
		/// </summary>
		/// <value>The maximum item count.</value>
        public int MaxItemCount
		{
			get { return _maxItemCount; }
			set { _maxItemCount = value; }
		}
		/// <summary>
		/// List of items used as Control items source.
		/// </summary>
		/// <value>The items.</value>
        public ObservableCollection<string> Items
		{
			get { return _items; }
		}
		/// <summary>
		/// Gets or sets selected item.
		/// </summary>
		/// <value>The selected item.</value>
        public object SelectedItem
		{
			get
			{
				return _comboBox.SelectedItem;
			}
			set
			{
				_comboBox.SelectedItem = value;
			}
		}
		/// <summary>
		/// Gets or sets control text.
		/// </summary>
		/// <value>The custom editable list text.</value>
        public string Text
		{
			get
			{
				return _comboBox.Text;
			}
			set
			{
				_comboBox.Text = value;
			}
		}

		#endregion

		#region CTOR

		/// <summary>
		/// Initializes a new instance of the CustomIPPicker class.
		/// </summary>
        public CustomIPPicker()
		{
			InitializeComponent();
			// An empty Binding binds ItemsSource to the DataContext itself, so the combo box shows
			// _items and follows its changes.
			_comboBox.DataContext = _items; 
			System.Windows.Data.Binding searchBindings = new System.Windows.Data.Binding(); 
			_comboBox.SetBinding(ItemsControl.ItemsSourceProperty, searchBindings); 

            Loaded += new RoutedEventHandler(CustomIPPicker_Loaded);
		}

		#endregion

        #region Events

        void CustomIPPicker_Loaded(object sender, RoutedEventArgs e)
        {
            // Selects the newest entry, which is the last one, but only when there are items and
            // no text is present yet.
            if (_items.Count > 0 && string.IsNullOrEmpty(_comboBox.Text))
            {
                _comboBox.SelectedIndex = _items.Count - 1;
            }
        }
        #endregion


		#region Public Methods

		/// <summary>
		/// Add items from custom list
		/// </summary>
		public void AddItem()
		{
			string controlText = _comboBox.Text;

			AddItem(controlText);
		}

        /// <summary>
        /// Adds the item to list.
        /// </summary>
        /// <param name="entry">The entry.</param>
        public void AddItem(string entry)
        {

			if (!string.IsNullOrEmpty(entry))
			{
				IsFile(entry);

				// Trims only when a new, unseen entry arrives at the limit, so re-adding a known
				// entry never shrinks the list. E.g. with 15 items, a 16th distinct entry removes
				// the first.
				if (_items.Count >= _maxItemCount && !_items.Contains(entry))
				{
					_items.RemoveAt(0);
				}
                // A repeated entry is moved to the end, so the list stays ordered oldest to newest
                // with no duplicates.
                if (_items.Contains(entry))
                {
                    _items.Remove(entry);
                    _comboBox.Text = entry;
                }

                _items.Add(entry);
                _comboBox.SelectedItem = entry;
            }
        }

		/// <summary>
        /// Serializes the item as string.
		/// </summary>
		/// <returns></returns>
        public string SerializeItemsToString()
        {
			// Returns an empty string when serialization fails; the error is logged only at Debug
			// level.
			string xmlResult = string.Empty;

			try
			{
				xmlResult = SerializationHelper.SerializeObject(_items);
			}
			catch(Exception ex)
			{
                App.Log.Debug(_logContext, ex);
			}
			
			return xmlResult;
        }

		/// <summary>
        /// Deserializes the item from the specified string.
		/// </summary>
		/// <param name="deserializedXml">The deserialized XML.</param>
        public void DeserializeItemsFromString(string deserializedXml)
        {
            // Null or empty input leaves the list as it is. Clear runs only after deserialization
            // succeeds, so bad input keeps the current items. Loaded items are not trimmed to
            // MaxItemCount.
            if(!string.IsNullOrEmpty( deserializedXml))
            { 
				try
				{
					ObservableCollection<string> obj = SerializationHelper.DeserializeObject<ObservableCollection<string>>(deserializedXml);
					_items.Clear();
					foreach(string item in obj)
					{
						_items.Add(item);
					}
				}
				catch(Exception ex)
				{
                    App.Log.Debug(_logContext, ex);
				}
            }
        }
        #endregion

        #region Private methods

		/// <summary>
		/// Check if item is a valid file path.
		/// </summary>
		/// <param name="entry">Item to check</param>
		/// <returns>True for valid file</returns>
		public bool IsFile(string entry)
		{
			bool isFile = false;

			// Accepts a drive-letter or backslash-rooted path, and the file must also exist on
			// disk.
			Regex fileChecker = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");
			if (fileChecker.IsMatch(entry) && System.IO.File.Exists(entry))
			{
				isFile = true;
			}

			return isFile;
		}

		#endregion

		private void btnBrowse_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();

			if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Only puts the chosen path in the text; it reaches Items only when AddItem is
				// called.
				_comboBox.Text = fileDialog.FileName;
			}
		}
	}
}
