/*
 * Code-behind for the settings view; it only loads its XAML layout.
 */
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Garbenia.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
