/*
 * Shows a modal confirmation dialog with a wrapped message and a single styled OK button, and
 * reports whether the user confirmed it. Confirm builds the window through the private
 * constructor, which stacks the message, a spacer and the button. The button's look comes from a
 * template built in code, whose hover trigger darkens its rounded background. Clicking the button
 * sets DialogResult to true and closes the window; any other way of closing it makes Confirm
 * return false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace welvatia.Utils;

internal sealed class UsageLimitPromptWindow : Window
{
    /// <summary>
    /// Caps the message width so long text wraps instead of stretching the window, which sizes
    /// itself to its content.
    /// </summary>
    private const double MessageMaxWidth = 380;

    private UsageLimitPromptWindow(string text, string title)
    {
        Title = title;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The window follows its panel. For example, a message at the 380 cap plus the 32-unit
        // side margins gives about 444 units of client width.
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.White;
        FontFamily = new FontFamily("Microsoft YaHei");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        var message = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = MessageMaxWidth,
            FontSize = 15,
            LineHeight = 24,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51))
        };

        var ok = new Button
        {
            Content = "确定",
            Width = 96,
            Height = 34,
            FontSize = 14,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(255, 64, 74)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ok.Template = CreateOkButtonTemplate();
        // Setting DialogResult closes a window opened with ShowDialog. Because IsDefault is set,
        // Enter triggers this same click.
        ok.Click += (_, _) => DialogResult = true;

        var panel = new StackPanel
        {
            Margin = new Thickness(32, 26, 32, 24)
        };
        panel.Children.Add(message);
        // An empty Border works only as a 24-unit gap between the text and the button.
        panel.Children.Add(new Border { Height = 24 });
        panel.Children.Add(ok);
        Content = panel;
    }

    private static ControlTemplate CreateOkButtonTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // The name lets the hover Setter below target this Border by its TargetName.
        border.Name = "OkButtonBorder";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // A TemplateBinding forwards the Button's own Background, so the red set on the button is
        // drawn by this Border.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = border
        };
        var hover = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // Only the Border's background changes on hover, so the Button's Background still holds
        // the original red when the mouse leaves.
        hover.Setters.Add(new Setter(
            Border.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(230, 54, 64)),
            "OkButtonBorder"));
        template.Triggers.Add(hover);
        return template;
    }

    public static bool Confirm(Window? owner, string text, string title)
    {
        var dialog = new UsageLimitPromptWindow(text, title);
        // An owner is attached only once it is loaded. Otherwise the dialog opens unowned, and
        // CenterOwner has no window to center on.
        if (owner is not null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }

        // ShowDialog returns false or null when the window closes without OK, and both map to
        // false.
        return dialog.ShowDialog() == true;
    }
}
