using System.Windows;

namespace SnmpEnabler.Controls
{
	/// <summary>
	/// FlattenButton class used to fill some properties to the parent Button class
	/// </summary>
	public class FlattenButton : System.Windows.Controls.Button
	{
		private bool isActive; 

		/// <summary>
		/// Gets or sets a value indicating whether this instance is active.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is active; otherwise, <c>false</c>.
		/// </value>
		public bool IsActive
		{
			set
			{
				isActive = value; 
				// Active means disabled. Setting IsEnabled directly does not update isActive, so
				// the two can disagree.
				if(isActive)
				{
					//set button enabled property to false
					this.IsEnabled = false; 
				}
				else
				{
					//set button enabled property to true
					IsEnabled = true; 
				}
			}
			get
			{
				return isActive; 
			}
		}

		/// <summary>
		/// Static constructor
		/// override <typeparam name="FrameworkElement">FrameworkElement</typeparam>
		/// DefaultStyleKeyProperty method
		/// </summary>
		static FlattenButton()
		{
			// Makes WPF look up a default style keyed on FlattenButton; without this override the
			// control keeps the plain Button style.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FlattenButton), new FrameworkPropertyMetadata(typeof(FlattenButton)));
		}
	}
}
