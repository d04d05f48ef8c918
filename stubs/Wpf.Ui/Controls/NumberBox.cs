// Stand-in for the WPF-UI library: a TextBox holding a number; the typed text becomes Value on Enter or when focus leaves.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

public delegate void NumberBoxValueChangedEvent(object sender, NumberBoxValueChangedEventArgs args);

public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty MaxDecimalPlacesProperty = DependencyProperty.Register(
        nameof(MaxDecimalPlaces), typeof(int), typeof(NumberBox), new PropertyMetadata(6));

    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(ValueChanged), RoutingStrategy.Bubble, typeof(NumberBoxValueChangedEvent), typeof(NumberBox));

    public event NumberBoxValueChangedEvent ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int MaxDecimalPlaces
    {
        get => (int)GetValue(MaxDecimalPlacesProperty);
        set => SetValue(MaxDecimalPlacesProperty, value);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            CommitText();
        base.OnKeyDown(e);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        CommitText();
        base.OnLostFocus(e);
    }

    private void CommitText()
    {
        var text = (Text ?? string.Empty).Trim();
        if (text.Length == 0)
            SetCurrentValue(ValueProperty, null);
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed))
            SetCurrentValue(ValueProperty, Math.Round(parsed, Math.Max(0, Math.Min(15, MaxDecimalPlaces))));
        ShowValue();
    }

    private void ShowValue() =>
        SetCurrentValue(TextProperty, Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty);

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (NumberBox)d;
        box.ShowValue();
        box.RaiseEvent(new NumberBoxValueChangedEventArgs((double?)e.NewValue, box));
    }
}

public class NumberBoxValueChangedEventArgs : RoutedEventArgs
{
    internal NumberBoxValueChangedEventArgs(double? newValue, object source)
        : base(NumberBox.ValueChangedEvent, source)
    {
        NewValue = newValue;
    }

    public double? NewValue { get; }
}
