using System.Windows.Controls;

namespace AiTrader.Views.Prompt;

/// <summary>
/// Inline sidebar page for prompt generation.
/// </summary>
public partial class PromptGenPage : UserControl
{
    /// <summary>
    /// Holds no logic of its own; everything comes from XAML.
    /// </summary>
    public PromptGenPage()
    {
        InitializeComponent();
    }
}
