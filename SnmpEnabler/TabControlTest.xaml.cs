/*
 * Empty user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

using SnmpEnablerEngine;
namespace SnmpEnabler
{
    /// <summary>
    /// Interaction logic for TabControlTest.xaml
    /// </summary>
    public partial class TabControlTest : UserControl
    {
        public TabControlTest()
        {
            InitializeComponent();
        }
    }
}
