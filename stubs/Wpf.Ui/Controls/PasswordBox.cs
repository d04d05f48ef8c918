// Stand-in for the WPF-UI library: a TextBox that keeps what is typed in Password and shows mask characters.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class PasswordBox : TextBox
{
    /// <summary>
    /// Fixed here, whereas the library's box lets the mask character be set through a property.
    /// </summary>
    private const char MaskChar = '\u2022';

    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox), new PropertyMetadata(string.Empty, OnPasswordChanged));

    private bool _masking;

    public PasswordBox()
    {
        IsUndoEnabled = false;
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        if (!_masking)
        {
            var text = Text;
            var password = Password;
            foreach (var change in e.Changes)
            {
                var removed = System.Math.Min(change.RemovedLength, password.Length - change.Offset);
                password = password.Remove(change.Offset, removed)
                    .Insert(change.Offset, text.Substring(change.Offset, change.AddedLength));
            }

            var caret = CaretIndex;
            _masking = true;
            SetCurrentValue(PasswordProperty, password);
            Text = new string(MaskChar, password.Length);
            _masking = false;
            CaretIndex = caret;
        }

        base.OnTextChanged(e);
    }

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (PasswordBox)d;
        if (box._masking)
            return;
        box._masking = true;
        box.Text = new string(MaskChar, ((string?)e.NewValue ?? string.Empty).Length);
        box._masking = false;
    }
}
