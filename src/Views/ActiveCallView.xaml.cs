/*
 * Code-behind for the active call view; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Garbenia.Views;

public partial class ActiveCallView : UserControl
{
    public ActiveCallView() => InitializeComponent();
}
