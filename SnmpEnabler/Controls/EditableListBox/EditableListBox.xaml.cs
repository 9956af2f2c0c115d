/*
 * Holds a list of strings that the user adds, edits and removes through a modal popup, and that
 * can be saved to and restored from an XML string. The list box shows the Items collection itself,
 * so every change to it appears at once. The window that is active when the control loads becomes
 * the owner of each popup.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SnmpEnabler.Controls.EditableListBox
{
    /// <summary>
    /// Interaction logic for EditableListBox.xaml
    /// </summary>
    public partial class EditableListBox : UserControl
    {
        private static readonly string _logContext = "EditableListBox";

        public string Caption { get; set; }

        private string _popUpCaption = string.Empty;
        public string PopUpCaption
        {
            get { return _popUpCaption; }
            set { _popUpCaption = value; }
        }

        private string _parameterLabelText = string.Empty;
        public string ParameterLabelText
        {
            get { return _parameterLabelText; }
            set { _parameterLabelText = value;}
        }

        /// <summary>
        /// This is the only backing list. The property hands out this same instance, so callers
        /// change it in place rather than replace it.
        /// </summary>
        private ObservableCollection<string> _items = new ObservableCollection<string>();
        public ObservableCollection<string> Items
        {
            get { return _items; }
        }   
        
        public EditableListBox()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(EditableListBox_Loaded);
            // A Binding with no path yields the DataContext itself, so ItemsSource ends up being
            // _items.
            _listBox.DataContext = _items;
            Binding binding = new Binding();
            this._listBox.SetBinding(ListView.ItemsSourceProperty, binding);
        }

        #region Public Methods

        /// <summary>
        /// Returns the serialized collection. If serialization throws, the error is only logged and
        /// an empty string is returned.
        /// </summary>
        public string SerializeItemsToString()
        {
            string serializedXml = string.Empty;
            try
            {
                serializedXml = SerializationHelper.SerializeObject<ObservableCollection<string>>(_items);
                return serializedXml;
            }
            catch (Exception ex)
            {
                App.Log.Debug(_logContext, ex);
            }
            return serializedXml;
        }

        /// <summary>
        /// Null or empty input leaves the current items alone. The text is parsed in full before
        /// Clear, so a parse failure keeps the old items. On success the same collection is
        /// refilled rather than replaced, which keeps the list box binding intact.
        /// </summary>
        public void DeserializeItemsFromString(string deserializedXml)
        {
            if (!string.IsNullOrEmpty(deserializedXml))
            {
                try
                {
                    ObservableCollection<string> items = SerializationHelper.DeserializeObject<ObservableCollection<string>>(deserializedXml);
                    _items.Clear();
                    foreach (string item in items)
                    {
                        _items.Add(item);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    App.Log.Debug(_logContext, ex);
                }
            }
        }

        #endregion

        #region EventHandlers
        private Window _parentWindow;
        private void EditableListBox_Loaded(object sender, RoutedEventArgs e)
        {
            GetParentWindow();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            EditableListBoxPopUp popup = new EditableListBoxPopUp(_popUpCaption, _parameterLabelText, "Add");
            popup.Owner = _parentWindow;
            bool? result = popup.ShowDialog();

            // Only a confirmed, non-empty value that is not already in the list is added, so this
            // path never creates duplicates.
            if (result == true && !string.IsNullOrEmpty(popup.Value) && !_items.Contains(popup.Value))
            {
                _items.Add(popup.Value);
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_listBox.SelectedIndex > -1)
            {
                EditableListBoxPopUp popup = new EditableListBoxPopUp(_popUpCaption, _parameterLabelText, "OK");
                popup.Owner = _parentWindow;
                popup.Value = _listBox.SelectedValue.ToString();
                bool? result = popup.ShowDialog();
                int index;
                if (result == true && !string.IsNullOrEmpty(popup.Value))
                {
                    // Removing and then inserting at the same index replaces the entry in place,
                    // so the edited value keeps its position.
                    index = _listBox.SelectedIndex;
                    _items.RemoveAt(index);
                    _items.Insert(index, popup.Value);
                }
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_listBox.SelectedIndex > -1)
            {
                _items.RemoveAt(_listBox.SelectedIndex);
            }
        }

        private void GetParentWindow()
        {
            if (_parentWindow == null)
            {
                // Takes the window that is active at load time. Later calls keep the first result.
                _parentWindow = (from x in Application.Current.Windows.Cast<Window>()
                                  where x.IsActive
                                  select x).SingleOrDefault();
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Keeps the host column's width tied to the list box's inner width on each resize,
            // less a fixed margin.
            hostColumn.Width = _listBox.ActualWidth - _listBox.Padding.Left - _listBox.Padding.Right - 30;
        }

        /// <summary>
        /// Double-clicking an entry opens the same edit popup as the Edit button.
        /// </summary>
        private void _listBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEdit_Click(sender, e);
        }
        #endregion

    }

    
}
