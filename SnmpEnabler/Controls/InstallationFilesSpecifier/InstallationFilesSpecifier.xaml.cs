/*
 * Edits a list of installation path entries, one per Windows version and service pack, through a
 * modal popup, and turns that list into a string and back. The list lives in one
 * ObservableCollection that stays bound to the list view, so every change is made in place on it.
 * After each add, edit or remove, the Add button is enabled again only while some Windows version
 * still has a service pack with no entry. On load, the control binds the list, splits the column
 * widths once and stores the active window as the owner for its popups.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SnmpEnabler.Helpers;
using SnmpEnablerEngine;

namespace SnmpEnabler.Controls.InstallationFilesSpecifier
{
    /// <summary>
    ///     Interaction logic for InstallationFilesSpecifier.xaml
    /// </summary>
    public partial class InstallationFilesSpecifier
    {
        #region Private members

        /// <summary>
        /// Window that was active when the control loaded; it becomes the Owner of each popup
        /// dialog.
        /// </summary>
        private Window            _parentWindow;
        /// <summary>
        /// Becomes true once the first name/path column split has been applied; from then on a
        /// resize only refits the path column.
        /// </summary>
        private bool              _wasLoaded;

        // ReSharper disable once InconsistentNaming
        private static readonly string _logContext = "InstallationFilesSpecifier";
        #endregion

        /// <summary>
        /// The same instance is the list view's DataContext and the popup's input, so it is never
        /// replaced, only changed in place.
        /// </summary>
        private ObservableCollection<InstallationPathOSData> _items = new ObservableCollection<InstallationPathOSData>();
        #region Public properties
        public ObservableCollection<InstallationPathOSData> Items
        {
            get
            {
                return _items;
            }
        }
        #endregion

        #region Constructors
        public InstallationFilesSpecifier()
        {
            InitializeComponent();
            Loaded += InstallationFilesSpecifier_Loaded;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns an empty string if serialization throws; the exception is only logged at debug
        /// level.
        /// </summary>
        public string SerializeItemsToString()
        {
            string serializedString = string.Empty;
            try
            {
                serializedString = SerializationHelper.SerializeObject(_items);
            }
            catch (Exception ex)
            {
                App.Log.Debug(_logContext, ex);
            }
            return serializedString;
        }

        /// <summary>
        /// Null or empty input leaves the current items untouched. Items are cleared and re-added
        /// rather than the collection being swapped, so the list view binding keeps working. If
        /// deserialization throws, the clear has not yet run and the old items stay; if it returns
        /// null, the foreach throws after the clear and the list is left empty.
        /// </summary>
        public void DeserializeItemsFromString(string deserializedXml)
        {
            if (!string.IsNullOrEmpty(deserializedXml))
            {
                try
                {
                    var deserializedItems = SerializationHelper.DeserializeObject<ObservableCollection<InstallationPathOSData>>(deserializedXml);
                    _items.Clear();
                    foreach (var element in deserializedItems)
                    {
                        _items.Add(element);
                    }
                }
                catch (Exception ex)
                {
                    App.Log.Debug(_logContext, ex);
                }
            }
        }
        #endregion

        #region Eventhandlers

        void InstallationFilesSpecifier_Loaded(object sender, RoutedEventArgs e)
        {
            btnAdd.IsEnabled = CanAddItem();
            CreateDynamicGridView();
            GetParentWindow();
        }

        private void GetParentWindow()
        {
            if (_parentWindow == null)
            {
                // SingleOrDefault gives null when no window is active, and the field is set only
                // once even if Loaded fires again.
                _parentWindow = Application.Current.Windows.Cast<Window>().SingleOrDefault(x => x.IsActive);
            }
        }

        #endregion
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            InstallationFilesSpecifierPopUp popUp = new InstallationFilesSpecifierPopUp(_items);
            InstallationPathOSData newOSData = null;
            popUp.Owner = _parentWindow;
            var dialogResult = popUp.ShowDialog();
            // Only an explicit true result from the dialog adds the entry; false or null (closed)
            // does nothing.
            if (dialogResult != null && (dialogResult.Value && dialogResult.HasValue))
            {
                newOSData = popUp.OSData;
                AddItem(newOSData);
                btnAdd.IsEnabled = CanAddItem();
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The popup is built before the selection check, so with nothing selected it is
            // created but never shown.
            InstallationFilesSpecifierPopUp popUp = new InstallationFilesSpecifierPopUp(_items, true);
            popUp.Owner = _parentWindow;

            if (listView.Items.Count > 0 && listView.SelectedIndex != -1)
            {
                InstallationPathOSData selectedOSData = (InstallationPathOSData)listView.Items[listView.SelectedIndex];
                popUp.SetSelected(selectedOSData, CanAddItem());

                var dialogResult = popUp.ShowDialog();
                if (dialogResult != null && (dialogResult.Value && dialogResult.HasValue))
                {

                    // The index is saved before RemoveAt because removing the item clears the
                    // selection. The list view shows _items unsorted, so this index is also the
                    // item's position in _items, and re-inserting there keeps the entry in place.
                    var originalItemIndex = listView.SelectedIndex;
                    selectedOSData = popUp.OSData;
                    _items.RemoveAt(originalItemIndex);
                    _items.Insert(originalItemIndex, selectedOSData);
                    btnAdd.IsEnabled = CanAddItem();
                }
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {

            if (listView.Items.Count > 0 && listView.SelectedIndex != -1)
            {
                _items.RemoveAt(listView.SelectedIndex);
                btnAdd.IsEnabled = CanAddItem();
            }
        }

        private void CreateDynamicGridView()
        {
            // An empty Binding binds ItemsSource to the DataContext itself, which is the _items
            // collection.
            listView.DataContext = _items;
            var binding = new Binding();
            listView.SetBinding(ItemsControl.ItemsSourceProperty, binding);
            ResizeListView(false);
        }

        private void ResizeListView(bool onlyPath)
        {
            // The first split needs a real width: if ActualWidth is still 0 at load, nothing is
            // set and _wasLoaded stays false. Example: ActualWidth 510 gives 500, then half 250,
            // so the name column is 340 and the path column 120.
            if (!onlyPath && !_wasLoaded)
            {
                if (listView.ActualWidth > 0)
                {
                    // listView.ActualWidth - 10 (10 px are left free in the list view)
                    double actualWidth = listView.ActualWidth - 10;
                    double equalWidth = actualWidth / 2;
                    nameColumn.Width = equalWidth > 0 ? equalWidth + 90 : 0;
                    pathColumn.Width = equalWidth > 0 ? equalWidth - 130 : 0;
                    _wasLoaded = true;
                }
            }
            else
            {
                // listView.ActualWidth - 10 (10 px are left free in the list view)
                pathColumn.Width = listView.ActualWidth - nameColumn.ActualWidth - iconColumn.ActualWidth - 10;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            ResizeListView(true);
        }

        private int AddItem(InstallationPathOSData item)
        {
            _items.Add(item);
            return _items.Count;
        }

        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            btnEdit_Click(sender, e);
        }

        /// <summary>
        /// Undefined is skipped; a single version with an open service pack is enough to allow
        /// adding.
        /// </summary>
        private bool CanAddItem()
        {
            var allWindowsVersions = Enum.GetValues(typeof (WindowsVersion));
            foreach (WindowsVersion version in allWindowsVersions)
            {
                if (version != WindowsVersion.Undefined && WindowsHaveFreeSP(version))
                {
                    return true;
                }
            }
            return false;
        }

        private bool WindowsHaveFreeSP(WindowsVersion version)
        {
            // The returned value is a flag mask of the service packs valid for this version. Each
            // enum value whose bits lie inside it is counted, and also counted as filled when the
            // list already covers it. For example, a mask of two pack flags with an entry for one
            // gives packCount 2 and filledPacks 1, so the result is true. An empty mask gives 0 >=
            // 0, which is false.
            WindowsServicePackVersion servicePacks = InstallationPathOSData.GetServicePackFromOS(version);
            var enums = Enum.GetValues(typeof (WindowsServicePackVersion));
            int packCount = 0;
            int filledPacks = 0;
            foreach (WindowsServicePackVersion servicePack in enums)
            {
                if (servicePack == (servicePacks & servicePack))
                {
                    packCount++;
                    if (ListContainEntry(version, servicePack))
                    {
                        filledPacks++;
                    }    
                }
            }
            if (filledPacks >= packCount)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool ListContainEntry(WindowsVersion version, WindowsServicePackVersion servicePack)
        {
            bool returnValue = false;
            if (_items != null)
            {
                foreach (var element in _items)
                {
                    // An entry matches when its OSPack bits all lie within servicePack, so an
                    // entry whose OSPack is zero matches every pack for its version.
                    if (element.OsVersion == version && element.OSPack == (servicePack & element.OSPack))
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
           return returnValue;
        }
    }
}
