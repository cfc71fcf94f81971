/*
 * Code-behind for the speed dial control; it only loads the control's XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Garbenia.Models;
using Garbenia.ViewModels;

namespace Garbenia.Views;

public partial class SpeedDialView : UserControl
{
    public SpeedDialView()
    {
        InitializeComponent();
    }
}
