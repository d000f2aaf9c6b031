/*
 * A numeric text box with up/down stepping whose text and bound Value are kept in step both ways.
 * Value changes redraw the text through RenderValue, but only while the box lacks keyboard focus,
 * so typing is not overwritten. User input is applied through Commit, which parses the text and
 * rounds it. The step buttons, arrow keys, Enter and focus loss all commit first and then force a
 * redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AiTrader.Views.Controls;

public partial class NumericStepBox
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericStepBox),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(NumericStepBox), new PropertyMetadata(0.01));

    public static readonly DependencyProperty DecimalsProperty =
        DependencyProperty.Register(nameof(Decimals), typeof(int), typeof(NumericStepBox), new PropertyMetadata(2, OnDecimalsChanged));

    private bool _rendering;
    private bool _forceRender;

    public NumericStepBox()
    {
        InitializeComponent();
        // txtValue exists only after InitializeComponent, so this is the first point where the
        // default value can be shown, for example "0.00" with two decimals.
        RenderValue();
    }

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    public int Decimals { get => (int)GetValue(DecimalsProperty); set => SetValue(DecimalsProperty, value); }

    public bool Commit()
    {
        if (!TryParse(txtValue.Text, out var parsed)) return false;
        // Math.Round accepts only 0 to 15 digits, hence the clamp. For example, with Decimals 2,
        // "3.14159" becomes 3.14.
        Value = Math.Round(parsed, Math.Clamp(Decimals, 0, 15), MidpointRounding.AwayFromZero);
        RenderValue();
        return true;
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((NumericStepBox)d).RenderValue();
    private static void OnDecimalsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((NumericStepBox)d).RenderValue();

    private void RenderValue()
    {
        // The _rendering flag stops re-entry if setting Text triggers another render.
        if (_rendering || txtValue is null) return;
        // Skipping while focused leaves the user's partial text intact when a binding pushes a new
        // Value.
        if (txtValue.IsKeyboardFocusWithin && !_forceRender) return;
        _rendering = true;
        try { txtValue.Text = Value.ToString("F" + Math.Clamp(Decimals, 0, 15), System.Globalization.CultureInfo.InvariantCulture); }
        finally { _rendering = false; }
    }

    private void ForceRender()
    {
        _forceRender = true;
        try { RenderValue(); }
        finally { _forceRender = false; }
    }

    /// <summary>
    /// Committing first makes a typed but unconfirmed number the base for the step. ForceRender is
    /// needed because focus may still be inside the box.
    /// </summary>
    private void Up_Click(object sender, RoutedEventArgs e) { Commit(); Value = NumericStep.Up(Value, Step, Decimals); ForceRender(); }
    private void Down_Click(object sender, RoutedEventArgs e) { Commit(); Value = NumericStep.Down(Value, Step, Decimals); ForceRender(); }
    /// <summary>
    /// If the text does not parse, the old Value is redrawn, so invalid text does not stay on
    /// screen.
    /// </summary>
    private void Value_LostFocus(object sender, RoutedEventArgs e) { if (!Commit()) ForceRender(); }

    private void Value_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                Commit(); Value = NumericStep.Up(Value, Step, Decimals); ForceRender(); e.Handled = true;
                break;
            case Key.Down:
                Commit(); Value = NumericStep.Down(Value, Step, Decimals); ForceRender(); e.Handled = true;
                break;
            case Key.Enter:
                // The box still has focus here, so the render inside Commit was skipped and must
                // be forced.
                if (Commit()) ForceRender();
                break;
        }
    }

    /// <summary>
    /// Parsing uses the invariant culture, like the "F" formatting, so a value rendered by this
    /// control parses back. Null text is treated as empty.
    /// </summary>
    private static bool TryParse(string text, out double value) => double.TryParse(
        (text ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
}
