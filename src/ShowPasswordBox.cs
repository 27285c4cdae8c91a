/*
 * Keeps one password in two editors, a masked PasswordBox and a collapsed TextBox, and lets a
 * check box swap which one is shown, copying the text across at each swap so both hold the same
 * value.
 */
using System.Windows.Controls;

namespace Dalnetix.WinClientInstaller;

/// <summary>
/// A password box with a check box that shows the password as plain text.
/// </summary>
public class ShowPasswordBox : UserControl
{
    private readonly PasswordBox _hidden = new();
    private readonly TextBox _shown = new() { Visibility = Visibility.Collapsed };

    public ShowPasswordBox()
    {
        var show = new CheckBox { Content = "Show", Margin = new Thickness(0, 4, 0, 0) };
        show.Checked += (_, _) => Toggle(true);
        show.Unchecked += (_, _) => Toggle(false);
        var panel = new StackPanel { MinWidth = 200 };
        panel.Children.Add(_hidden);
        panel.Children.Add(_shown);
        panel.Children.Add(show);
        Content = panel;
    }

    public string? Password
    {
        // Only the visible editor gets the user's typing, so it is the one read; before the
        // control is displayed, IsVisible is false and the masked box is read.
        get => _shown.IsVisible ? _shown.Text : _hidden.Password;
        // Null is stored as an empty string in both editors.
        set => _hidden.Password = _shown.Text = value ?? string.Empty;
    }

    private void Toggle(bool visible)
    {
        if (visible) _shown.Text = _hidden.Password;
        else _hidden.Password = _shown.Text;
        _shown.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _hidden.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }
}
