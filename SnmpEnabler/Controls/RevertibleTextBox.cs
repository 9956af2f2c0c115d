/*
 * A text box that shows a hint in a grey, fixed-size font while it is empty and unfocused, and
 * reports an empty Text while that hint is shown. Gaining focus clears the hint and restores the
 * original look. Losing focus with only whitespace puts the hint back.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace SnmpEnabler.Controls
{
   internal class RevertibleTextBox:TextBox
    {
        private string _revertibleText = string.Empty;
        public string RevertibleText
        {
            get { return _revertibleText; }
            set { _revertibleText = value; }
        }

        private double _oldFontSize;
        private Brush _oldForeground;
        private double _tipFontSize;
        private Brush _tipForeground;
        /// <summary>
        /// True once focus has cleared the hint, and false while the hint is shown.
        /// </summary>
        private bool _isTextEntered;

       public RevertibleTextBox():base()
       {
           _tipForeground = Brushes.DarkGray;
           _tipFontSize = 13;           
       }

       /// <summary>
       /// The original colour and size are captured after markup properties are applied, so a
       /// RevertibleText set in XAML is shown at once.
       /// </summary>
       protected override void OnInitialized(EventArgs e)
       {
           base.OnInitialized(e);
           _oldForeground = Foreground;
           _oldFontSize = FontSize;
           if (!string.IsNullOrEmpty(_revertibleText))
           {
               InputedText = _revertibleText;
               Foreground = _tipForeground;
               FontSize = _tipFontSize;
           }
       } 

       protected override void OnGotFocus( RoutedEventArgs e)
       {
           base.OnGotFocus(e);
           // Clears only when the content is the hint and no text has been entered, so typed text
           // survives refocusing.
           if (InputedText == _revertibleText && !_isTextEntered)
           {
               InputedText = string.Empty;
               Foreground = _oldForeground;
               FontSize = _oldFontSize;
               _isTextEntered = true;
           }
       }
 
       protected override void OnLostFocus(RoutedEventArgs e)
       {
           base.OnLostFocus(e);
           if (InputedText == string.Empty)
           {
               Text = _revertibleText;
               Foreground = _tipForeground;
               FontSize = _tipFontSize;
               _isTextEntered = false;
           }
       }

       /// <summary>
       /// Hides the base Text so that callers read an empty string instead of the hint. The setter
       /// writes straight through.
       /// </summary>
       public new string Text
       {
           get
           {
               if (!_isTextEntered)
               {
                   return string.Empty;
               }

               return base.Text;
           }
           set
           {
               base.Text = value;
           }
       }

       /// <summary>
       /// A trimmed view of the base text, so whitespace-only input counts as empty.
       /// </summary>
       private string InputedText
       {
           get
           {
               return base.Text.Trim();
           }

           set
           {
               base.Text = value.Trim();
           }
       }
    }
}
