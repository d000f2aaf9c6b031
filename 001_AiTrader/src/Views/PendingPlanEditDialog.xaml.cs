/*
 * Edits one pending plan item in place. The fields are shown as invariant-culture text and each
 * one is parsed back to a double. The item's own Validate then decides whether the new values
 * stand. On a parse or validation failure the dialog stays open with an error and the item keeps
 * its old values. On success DialogResult becomes true.
 */
using System.Globalization;
using System.Windows;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class PendingPlanEditDialog : Window
{
    private readonly PendingPlanEditItem _item;

    public PendingPlanEditDialog(PendingPlanEditItem item)
    {
        InitializeComponent();
        _item = item;

        txtDirection.Text = item.Direction;
        // Invariant formatting pairs with the invariant parse in TryParse, so 1.5 round-trips as
        // "1.5" whatever the system locale is.
        txtEntry.Text = Fmt(item.Entry);
        txtSl.Text = Fmt(item.Sl);
        txtTp.Text = Fmt(item.Tp);
        txtVolume.Text = Fmt(item.Volume);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (!TryParse(txtEntry.Text, out var entry))
        {
            ShowError("入场价必须为有效数字");
            return;
        }

        if (!TryParse(txtSl.Text, out var sl))
        {
            ShowError("止损价必须为有效数字");
            return;
        }

        if (!TryParse(txtTp.Text, out var tp))
        {
            ShowError("止盈价必须为有效数字");
            return;
        }

        if (!TryParse(txtVolume.Text, out var volume))
        {
            ShowError("手数必须为有效数字");
            return;
        }

        // The old values are kept because Validate reads the item itself, so the new values must
        // be written before the check and undone if it fails.
        var (oldEntry, oldSl, oldTp, oldVolume) = (_item.Entry, _item.Sl, _item.Tp, _item.Volume);
        _item.Entry = entry;
        _item.Sl = sl;
        _item.Tp = tp;
        _item.Volume = volume;

        if (!_item.Validate(out var err))
        {
            (_item.Entry, _item.Sl, _item.Tp, _item.Volume) = (oldEntry, oldSl, oldTp, oldVolume);
            ShowError(err);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void ShowError(string message)
    {
        txtError.Text = message;
        txtError.Visibility = Visibility.Visible;
    }

    private static bool TryParse(string? text, out double value) =>
        double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private static string Fmt(double value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
