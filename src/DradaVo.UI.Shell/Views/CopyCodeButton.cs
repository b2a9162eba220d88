/*
 * Button that copies Payload to the clipboard and restyles itself from the shared ThemeManager.
 * After a successful copy, it shows a check mark before Label and uses the Success brush. Apply is
 * rerun on load and on each variant change while the button is in the tree, and falls back to
 * fixed values when Theme is null.
 */
namespace DradaVo.UI.Shell.Views;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DradaVo.UI.Shell.Pure;
using DradaVo.UI.Shell.Theme;

public sealed class CopyCodeButton : Button
{
    private bool _copied;
    private readonly MountedSubscription<ThemeManager> _themeSub;

    public static ThemeManager? Theme { get; set; }

    public string Payload { get; set; } = string.Empty;

    public string Label { get; set; } = "复制";

    public CopyCodeButton()
    {
        // The theme is followed only while the button is in the tree, so a discarded one is not kept.
        _themeSub = new MountedSubscription<ThemeManager>(() => Theme, t => t.VariantChanged += OnVariantChanged, t => t.VariantChanged -= OnVariantChanged);

        // A Label set after construction shows only once Apply runs, either on Loaded or after a
        // click.
        Content = Label;
        Padding = new Thickness(7, 3, 7, 3);
        Cursor = Cursors.Hand;
        Focusable = false;
        Click += OnClick;
        Loaded += (_, _) => { _themeSub.OnLoaded(); Apply(); };
        Unloaded += (_, _) => _themeSub.OnUnloaded();
    }

    private void OnVariantChanged(ThemeVariant _) => Apply();

    private void Apply()
    {
        Content = _copied ? "✓ " + Label : Label;
        FontSize = Theme?.SizeOf("Micro") ?? 11;
        Foreground = Theme?.BrushOf(_copied ? "Success" : "TextSecondary") ?? Brushes.Gray;
        Background = Theme?.BrushOf("ControlBackground") ?? Brushes.Transparent;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(Payload))
        {
            return;
        }

        try
        {
            Clipboard.SetText(Payload);
            _copied = true;
            Apply();
        }
        catch (Exception)
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the button
            // then returns to its uncopied look.
            _copied = false;
            Apply();
        }
    }
}
