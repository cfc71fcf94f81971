/*
 * Code-behind for the call history view; it only loads its XAML layout.
 */
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Garbenia.Views;

public partial class CallHistoryView : UserControl
{
    public CallHistoryView() => InitializeComponent();
}
