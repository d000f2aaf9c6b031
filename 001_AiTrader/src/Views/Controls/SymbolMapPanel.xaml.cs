using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.ViewModels;

namespace AiTrader.Views.Controls;

public partial class SymbolMapPanel : UserControl
{
    private SymbolMapViewModel? Vm => DataContext as SymbolMapViewModel;

    public SymbolMapPanel() => InitializeComponent();

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        // async void is required by the event signature; an exception from the refresh surfaces on
        // the dispatcher.
        if (Vm is not null) await Vm.RefreshSymbolsAsync();
    }

    /// <summary>
    /// Deviation is a digits-only integer; letters typed or pasted into the box would save as a
    /// broken number. Allow only digit input, and cancel non-numeric paste outright (partial paste would
    /// mangle the existing value).
    /// </summary>
    private void OnDeviationPreviewInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !IsAllDigits(e.Text);

    private void OnDeviationPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Paste is cancelled when the clipboard holds no text or any non-digit, including an empty
        // string.
        if (e.DataObject.GetData(typeof(string)) is not string text || !IsAllDigits(text))
            e.CancelCommand();
    }

    /// <summary>
    /// Only ASCII 0-9 pass; other Unicode digits that char.IsDigit would accept are rejected.
    /// </summary>
    private static bool IsAllDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);
}
