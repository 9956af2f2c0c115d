/*
 * Dialog that lets the user pick a Windows version, one of its service packs and an install
 * folder, and builds an InstallationPathOSData on OK. Service pack values are treated as bit
 * flags. Each version maps to a mask of allowed packs, and packs already used by the entries
 * passed as existingItems are left out. Outside edit mode, versions with no free pack are left out
 * too. Changing the version refills the pack list only after the window has loaded. For editing,
 * the caller sets edit mode through the constructor and then calls SetSelected with the entry,
 * whose own pack is offered again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using SnmpEnablerEngine;
using System;
using System.Text.RegularExpressions;

namespace SnmpEnabler.Controls.InstallationFilesSpecifier
{
    /// <summary>
    /// Interaction logic for InstallationFilesSpecifierPopUp.xaml
    /// </summary>
    public partial class InstallationFilesSpecifierPopUp : BaseCustomWindow.CustomDialogWindow
    {
        #region Contructors
      
        /// <summary>
        /// Edit mode is stored before Initialize runs because Initialize reads it to decide which
        /// versions to list.
        /// </summary>
        public InstallationFilesSpecifierPopUp(IEnumerable existingItems, bool isEditMode)
        {
            _isEditMode = isEditMode;
            Initialize(existingItems);
        }
        

        public InstallationFilesSpecifierPopUp(IEnumerable existingItems)
        {
            Initialize(existingItems);
        }

        #endregion

        #region Fields

        private InstallationPathOSData _oSData;

        /// <summary>
        /// Set once Loaded fires. Until then, SelectionChanged on the version combo does not refill
        /// the pack list.
        /// </summary>
        private bool _wasLoaded;
        private IEnumerable _existingItems;
        /// <summary>
        /// The version and pack of the entry being edited. LoadComboBoxes adds this pack back so
        /// the entry can keep its own values.
        /// </summary>
        private WindowsServicePackVersion _spFromEdit = WindowsServicePackVersion.None;
        private WindowsVersion _osFromEdit;
        private bool _isEditMode;

        #endregion

        #region Public Properties

        public InstallationPathOSData OSData
        {
            get
            {
                return _oSData;
            }
        }

        public bool IsEditMode
        {
            get { return _isEditMode; }
            set { _isEditMode = value; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Shows an existing entry. With hasFreeOs, the pack list is rebuilt for the matched
        /// version, and in edit mode the entry's own pack is appended. Otherwise both lists are
        /// emptied and then hold only the entry's own version and pack. Any exception is logged and
        /// the dialog is left as it is.
        /// </summary>
        public void SetSelected(InstallationPathOSData data, bool hasFreeOs)
        {
            try
            {
                foreach (WindowsVersionWrapper temp in _cboWindowsVersion.Items)
                {
                    if (temp.OsVersion == data.OsVersion)
                    {
                        _cboWindowsVersion.SelectedItem = temp;
                        break;
                    }
                }
                // Stored before LoadComboBoxes runs so that its edit-mode branch can append this
                // pack.
                _spFromEdit = data.OSPack;
                _osFromEdit = data.OsVersion;
                if (hasFreeOs)
                {
                    LoadComboBoxes(true);
                }
                else
                {
                    _cboWindowsVersion.Items.Clear();
                    _cboWindowsServicePackVersion.Items.Clear();
                }
                if (_cboWindowsServicePackVersion.Items.Count <= 0)
                {
                    //Add at least selected option
                    _cboWindowsServicePackVersion.Items.Add(new WindowsServicePackVersionWrapper(data.OSPack));
                }
                // An emptied version list gets the entry's version so that OK can still read a
                // selection.
                if (_cboWindowsVersion.Items.Count <= 0)
                {
                    _cboWindowsVersion.Items.Add(new WindowsVersionWrapper(data.OsVersion));
                    _cboWindowsVersion.SelectedIndex = 0;
                }
                foreach (WindowsServicePackVersionWrapper temp in _cboWindowsServicePackVersion.Items)
                {
                    if (temp.OsPack == data.OSPack)
                    {
                        _cboWindowsServicePackVersion.SelectedItem = temp;
                        break;
                    }
                }

                _tbPath.Text = data.InstallPath;
            }
            catch (Exception ex)
            {
                App.Log.Error("InstallationFilesSpecifierPopUp", ex);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Outside edit mode, a version is listed only if it still has an unused pack, and
        /// Undefined is never listed. The first version is selected and the pack list is built at
        /// once with force, since Loaded has not fired yet.
        /// </summary>
        private void Initialize( IEnumerable existingItems)
        {
            InitializeComponent();
            _existingItems = existingItems;
            Array osArray = Enum.GetValues(typeof(WindowsVersion));
            foreach (WindowsVersion osTemp in osArray)
            {
                if (osTemp != WindowsVersion.Undefined)
                {
                    if (!_isEditMode)
                    {
                        if (WindowsHaveFreeSP(osTemp))
                        {
                            _cboWindowsVersion.Items.Add(new WindowsVersionWrapper(osTemp));
                        }
                    }
                    else
                    {
                        _cboWindowsVersion.Items.Add(new WindowsVersionWrapper(osTemp));
                    }
                }
            }
            if (_cboWindowsVersion.Items.Count > 0)
            {
                _cboWindowsVersion.SelectedIndex = 0;
            }
            // If no version was listed, reading the missing selection throws, and the catch path
            // in LoadComboBoxes warns and closes the dialog.
            LoadComboBoxes(true);
            Loaded += new RoutedEventHandler(InstallationFilesSpecifierPopUp_Loaded);
        }

        private void InstallationFilesSpecifierPopUp_Loaded(object sender, RoutedEventArgs e)
        {
            _wasLoaded = true;
        }

       

        #region Eventhandlers

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateData())
            {

                // ValidateData has confirmed that both combos have a selection, so these casts
                // read real wrappers. The path is trimmed the same way it was validated.
                _oSData = new InstallationPathOSData(((WindowsVersionWrapper)_cboWindowsVersion.SelectedItem).OsVersion,
                    ((WindowsServicePackVersionWrapper)_cboWindowsServicePackVersion.SelectedItem).OsPack,
                    _tbPath.Text.Trim());
                DialogResult = true;
                Close();
            }       
        }

        /// <summary>
        /// Accepts a path that begins with a drive letter and colon, or with a backslash. That
        /// prefix is followed either by a single backslash or by backslash-led segments whose first
        /// character is not a backslash and whose rest avoids / : * ? &lt; &gt; " |. For example,
        /// C:\ and C:\Data\Snmp match, while C:Data does not because the drive must be followed by
        /// a backslash. Any exception yields false.
        /// </summary>
        public bool IsValidFilePath(string path)
        {
            try
            {
                string pattern = "^(([a-zA-Z]\\:)|(\\\\))(\\\\{1}|((\\\\{1})[^\\\\]([^/:*?<>\"|]*))+)$";
                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                bool isValid = regex.IsMatch(path);
                return isValid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empty selections or a blank path give one warning, and a filled but malformed path gives
        /// another. OK builds a result only when both checks pass.
        /// </summary>
        private bool ValidateData()
        {
            if (_cboWindowsVersion.SelectedIndex > -1 && _cboWindowsServicePackVersion.SelectedIndex > -1 && !string.IsNullOrEmpty(_tbPath.Text.Trim()))
            {
                if (!IsValidFilePath(_tbPath.Text.Trim()))
                {

                    MessageBox.Show(this, "Please enter correct installation data path", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                MessageBox.Show(this, "Please enter installation data path", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void _cboWindowsVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadComboBoxes(false);
        }

        #endregion

        /// <summary>
        /// The force flag bypasses the loaded check for calls made during construction and from
        /// SetSelected. A pack is listed when all its bits lie within the version's mask and no
        /// existing entry for that version already uses it. For a mask of 0110, pack 0010 passes
        /// because 0110 AND 0010 is 0010, while 0001 gives 0000 and is skipped.
        /// </summary>
        private void LoadComboBoxes(bool force)
        {
            if (force || _wasLoaded)
            {
                try
                {
                    WindowsVersion wVersion = ((WindowsVersionWrapper)_cboWindowsVersion.SelectedItem).OsVersion;
                    WindowsServicePackVersion spsVersion = InstallationPathOSData.GetServicePackFromOS(wVersion);
                    _cboWindowsServicePackVersion.Items.Clear();
                    Array spArray = Enum.GetValues(typeof(WindowsServicePackVersion));
                    foreach (WindowsServicePackVersion temp in spArray)
                    {
                        if (temp == (spsVersion & temp) && !ListContainEntry(((WindowsVersionWrapper)_cboWindowsVersion.SelectedItem).OsVersion, temp))
                        {
                            WindowsServicePackVersionWrapper wrapper = new WindowsServicePackVersionWrapper(temp);
                            _cboWindowsServicePackVersion.Items.Add(wrapper);
                        }
                    }
                    // In edit mode the entry's own pack is added back for its version, since the
                    // entry being edited may be among the existing items and so be filtered out
                    // above.
                    if (_isEditMode && _osFromEdit == wVersion)
                    {
                        _cboWindowsServicePackVersion.Items.Add(new WindowsServicePackVersionWrapper(_spFromEdit));
                    }
                    if (_cboWindowsServicePackVersion.Items.Count > 0)
                    {
                        _cboWindowsServicePackVersion.SelectedIndex = 0;
                    }
                }
                catch
                {
                    // Reached, for instance, when the version combo has no selection and reading
                    // OsVersion throws. The dialog then closes without setting a result.
                    _cboWindowsServicePackVersion.Items.Clear();
                    MessageBox.Show("All possible OS and their installation locations are selected already", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close();
                }
            }
        }

        /// <summary>
        /// Counts the packs in the version's mask and how many of them existing entries already
        /// use. The version has a free pack only while the used count is below the total, so a
        /// version whose packs are all taken returns false.
        /// </summary>
        private bool WindowsHaveFreeSP(WindowsVersion version)
        {
            WindowsServicePackVersion spsVersion = InstallationPathOSData.GetServicePackFromOS(version);
            Array spArray = Enum.GetValues(typeof(WindowsServicePackVersion));
            int allServicePacks = 0;
            int selectedServicePacks = 0;
            foreach (WindowsServicePackVersion temp in spArray)
            {
                if (temp == (spsVersion & temp))
                {
                    ++allServicePacks;
                    if (ListContainEntry( version, temp))
                    {
                        ++selectedServicePacks;
                    }
                }
            }
            if (selectedServicePacks >= allServicePacks)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// An existing entry matches when its version is equal and all of its pack bits fall within
        /// servicePack, so an entry with pack 0010 matches a query for 0110. A null list matches
        /// nothing.
        /// </summary>
        private bool ListContainEntry(WindowsVersion version, WindowsServicePackVersion servicePack)
        {
            bool result = false;
            if (_existingItems != null)
            {
                foreach (InstallationPathOSData temp in _existingItems)
                {
                    if (temp.OsVersion == version && temp.OSPack== (servicePack & temp.OSPack))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        #endregion

        #region Events
       
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The chosen folder replaces the path text only when the user confirms. Cancelling
            // keeps whatever was typed.
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = folderBrowserDialog1.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                _tbPath.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        /// <summary>
        /// Each activation moves focus to the path box.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            _tbPath.Focus();
        }

        #endregion
    }

    /// <summary>
    /// Lets the combo show a friendly name through ToString while code reads the raw OsVersion.
    /// </summary>
    internal class WindowsVersionWrapper
    {
        public WindowsVersion OsVersion { get; set; }

        public WindowsVersionWrapper(WindowsVersion osVersion)
        {
            this.OsVersion = osVersion;
        }

        public override string ToString()
        {
            return InstallationPathOSData.GetOSFriendlyName(this.OsVersion);
        }
    }

    /// <summary>
    /// Same pattern for service packs: the combo shows the friendly name, and code reads OsPack.
    /// </summary>
    internal class WindowsServicePackVersionWrapper
    {
        public WindowsServicePackVersion OsPack { get; set; }

        public WindowsServicePackVersionWrapper(WindowsServicePackVersion osPack)
        {
            this.OsPack = osPack;
        }


        public override string ToString()
        {
            return InstallationPathOSData.GetOSServicePackFriendlyName(this.OsPack);
        }
    }
}
