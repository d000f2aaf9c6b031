/*
 * Binds the dialog to the given view model and sets a true dialog result when the view model
 * raises Saved, or false on cancel.
 */
using System.Windows;
using System.Windows.Input;
using AiTrader.ViewModels.Prompt;

namespace AiTrader.Views.Prompt;

/// <summary>
/// Compact dialog for the three default confidence thresholds; closes with a positive result once
/// saved.
/// </summary>
public partial class PromptConfidenceDialog : Window
{
    public PromptConfidenceDialog(PromptConfidenceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.Saved += OnSaved;

        // Detaching on close stops a later Saved event from setting DialogResult on a closed
        // window, which WPF rejects.
        Closed += (_, _) => viewModel.Saved -= OnSaved;
        Loaded += (_, _) =>
        {
            AnalysisInput.Focus();
            AnalysisInput.SelectAll();
        };
    }

    private void OnSaved() => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
