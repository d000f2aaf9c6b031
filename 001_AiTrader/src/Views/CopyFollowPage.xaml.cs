/*
 * Code-behind for the copy-follow page; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace AiTrader.Views;

public partial class CopyFollowPage : UserControl
{
    public CopyFollowPage()
    {
        InitializeComponent();
    }
}
