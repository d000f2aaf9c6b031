using System.Windows.Media;

namespace AiTrader.Views.Controls;

/// <summary>One row of <see cref="StatBarChart"/>: a label, its magnitude, the text drawn after the bar and the bar brush.</summary>
public sealed record StatBarItem(string Label, double Value, string ValueText, Brush Fill);
