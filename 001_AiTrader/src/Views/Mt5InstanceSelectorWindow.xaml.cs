/*
 * A modal picker whose buttons only set DialogResult, true for OK and false for cancel, which also
 * closes the window.
 */
using System.Windows;

namespace AiTrader.Views;

/// <summary>MT5 实例选择：确定返回 true，调用方从视图模型读取所选实例或手动目录。</summary>
public partial class Mt5InstanceSelectorWindow : Window
{
    public Mt5InstanceSelectorWindow()
    {
        InitializeComponent();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
