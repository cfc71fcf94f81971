/*
 * A small window that shows caller details bound to its own properties and places itself at the
 * bottom right of the work area. It reports the user's choice through CallAnswered or CallRejected
 * and then closes itself.
 */
using System.Windows;

namespace Garbenia.Views;

public partial class IncomingCallPopup : Window
{
    public string AccountLabel { get; set; } = string.Empty;
    public string CallerName { get; set; } = string.Empty;
    public string CallerNumber { get; set; } = string.Empty;
    public event EventHandler? CallAnswered;
    public event EventHandler? CallRejected;

    public IncomingCallPopup()
    {
        InitializeComponent();
        DataContext = this;
        PositionBottomRight();
    }

    private void PositionBottomRight()
    {
        var area = SystemParameters.WorkArea;
        // Relies on Width and Height already having values when the constructor runs, and leaves
        // an 8-unit margin from the work area's right and bottom edges.
        Left = area.Right - Width - 8;
        Top = area.Bottom - Height - 8;
    }

    private void Answer_Click(object sender, RoutedEventArgs e)
    {
        CallAnswered?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        CallRejected?.Invoke(this, EventArgs.Empty);
        Close();
    }

    public void DismissQuietly()
    {
        CallAnswered = null;
        CallRejected = null;
        Close();
    }
}
