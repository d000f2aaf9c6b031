/*
 * Lets the user review pending plan items, edit any one of them in a modal PendingPlanEditDialog
 * and then confirm. Confirming succeeds only when TryBuildConfirmed returns items, and the caller
 * reads them from ConfirmedItems once DialogResult is true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class PendingLayoutWindow : Window
{
    private readonly PendingLayoutViewModel _vm;

    public List<PendingPlanEditItem> ConfirmedItems { get; private set; } = new();

    public PendingLayoutWindow(PendingLayoutViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the row item, and clicks from any other element are
        // ignored.
        if (sender is not FrameworkElement { DataContext: PendingPlanEditItem item })
            return;

        var dialog = new PendingPlanEditDialog(item)
        {
            Owner = this,
        };
        dialog.ShowDialog();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Clears the error left by an earlier failed confirm before trying again.
        txtError.Text = "";

        if (!_vm.TryBuildConfirmed(out var items, out var error))
        {
            txtError.Text = error;
            return;
        }

        ConfirmedItems = items;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
