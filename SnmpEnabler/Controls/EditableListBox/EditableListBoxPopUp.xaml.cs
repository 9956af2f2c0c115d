using System;
using System.Windows;
using System.Windows.Controls;
using SnmpEnabler.Controls.BaseCustomWindow;
using SnmpEnablerEngine;

namespace SnmpEnabler.Controls.EditableListBox
{
	/// <summary>
	/// Interaction logic for EditableListBoxPopUp.xaml
	/// </summary>
	public partial class EditableListBoxPopUp : CustomDialogWindow
	{
		/// <summary>
		/// Gets or sets the value (parameter text).
		/// </summary>
		/// <value>The value.</value>
		public string Value
		{
			// Always trimmed on read, so callers never get surrounding spaces.
			get { return _tbParameterValue.Text.Trim(); }
			set { _tbParameterValue.Text = value; }
		}
		/// <summary>
		/// Gets or sets the name of the ok button text.
		/// </summary>
		/// <value>The name of the ok button text.</value>
		public string OkButtonText
		{
			set { _btnOk.Content = value; }
		}
		/// <summary>
		/// Gets or sets the parameter caption.
		/// </summary>
		/// <value>The parameter caption.</value>
		public string ValueCaption
		{
			set
			{
				_tblParameterName.Text = value;				
			}
		}
		/// <summary>
		/// Initializes a new instance of the EditableListBoxPopUp class.
		/// </summary>
		/// <param name="windowTitle">Window title</param>
		/// <param name="parameterCaption">Parameter caption</param>
		/// <param name="okButtonText">Window OK button text</param>
		public EditableListBoxPopUp(string windowTitle, string parameterCaption, string okButtonText)
		{
			InitializeComponent();
			_tblParameterName.Text = parameterCaption;
			_btnOk.Content = okButtonText;
			Title = windowTitle;
		}
		/// <summary>
		/// Button OK event handler.
		/// </summary>
		/// <param name="sender">Object sender</param>
		/// <param name="e">Event data</param>
		private void _btnOk_Click(object sender, RoutedEventArgs e)
		{
			if (IsValidData())
			{
				// Setting DialogResult makes ShowDialog return true to the caller.
				DialogResult = true;
				Close();
			}
		}
		/// <summary>
		/// Button Cancel event handler.
		/// </summary>
		/// <param name="sender">Object sender</param>
		/// <param name="e">Event data</param>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
		/// <summary>
		/// Check textbox for valid value(IP or hostname).
		/// </summary>
		/// <returns></returns>
		private bool IsValidData()
		{
			// The text box itself is trimmed, so the user sees exactly the text that was checked.
			_tbParameterValue.Text = _tbParameterValue.Text.Trim();
			string[] ips = null;

			try
			{
				// Any exception from IPParser counts as invalid input.
				ips = IPParser.GetIPs(_tbParameterValue.Text, false);
			}
			catch (Exception)
			{
				MessageBox.Show(this, string.Format("Address {0} is not a valid IP address. Please see the documentation to find the list of possible inputs.", _tbParameterValue.Text), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}

			// Checked after parsing, so text that fails to parse gets the address message first.
			// The limit is 256 characters after trimming.
			if (_tbParameterValue.Text.Length > 256)
			{
				MessageBox.Show(this, "Hostname is too long", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}

			// A null result passes; only an empty array is rejected.
			if (ips != null && ips.Length <= 0)
			{
				MessageBox.Show(this, string.Format("Address {0} is not a valid IP address. Please see the documentation to find the list of possible inputs.", _tbParameterValue.Text), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
		
			return true;
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			// Puts the caret in the value box each time the dialog is activated.
			_tbParameterValue.Focus();
		}
	}
}
