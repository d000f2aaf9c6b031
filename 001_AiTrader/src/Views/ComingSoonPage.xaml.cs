/*
 * Placeholder control that shows a page name held in a dependency property; when nothing sets it,
 * the registered default is used.
 */
using System.Windows;
using System.Windows.Controls;

namespace AiTrader.Views;

public partial class ComingSoonPage : UserControl
{
    public static readonly DependencyProperty PageNameProperty =
        DependencyProperty.Register(nameof(PageName), typeof(string), typeof(ComingSoonPage),
            new PropertyMetadata("页面"));

    public string PageName
    {
        get => (string)GetValue(PageNameProperty);
        set => SetValue(PageNameProperty, value);
    }

    public ComingSoonPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent runs before PageName is
    /// assigned.
    /// </summary>
    public ComingSoonPage(string pageName) : this()
    {
        PageName = pageName;
    }
}
