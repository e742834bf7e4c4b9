using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SnapTray.UI;

/// <summary>
/// The shared look: brushes, the small builders every window uses, and the application resources.
/// Labels and messages are Chinese source texts and pass through L.T here.
/// </summary>
public static class Theme
{
    public static readonly Brush DarkGlass = Brush("#F2273236");
    public static readonly Brush Primary = Brush("#FF2F6FE4");
    public static readonly Brush Blue = Brush("#FF2358C2");
    public static readonly Brush Surface = Brush("#FFFFFFFF");
    public static readonly Brush Muted = Brush("#FF66727F");
    public static readonly Brush Canvas = Brush("#FFF6F7F9");
    public static readonly Brush Sidebar = Brush("#FFEEF1F5");
    public static readonly Brush Glass = Brush("#F7FFFFFF");
    public static readonly Brush Line = Brush("#FFE0E4EA");

    public static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    public static TextBlock Text(string text, double size, bool bold = false)
    {
        var block = new TextBlock { Text = L.T(text), FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.FontFamilyProperty, UiTypography.ResourceKey);
        return block;
    }

    public static Button Button(string label, Action click, string? id = null, bool primary = false)
    {
        var button = new Button { Content = L.T(label), Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0), MinHeight = 34 };
        button.SetResourceReference(Control.FontFamilyProperty, UiTypography.ResourceKey);
        if (primary) { button.Background = Primary; button.Foreground = Brushes.White; button.BorderBrush = Blue; }
        AutomationProperties.SetName(button, L.T(label));
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        return button;
    }

    public static StackPanel ButtonContent(string label, string icon, bool dropdown = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = Icons.Make(icon, 16); glyph.VerticalAlignment = VerticalAlignment.Center; panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = L.T(label), Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        if (dropdown) { var arrow = Icons.Make("chevron-down", 13); arrow.Margin = new Thickness(6, 0, 0, 0); arrow.VerticalAlignment = VerticalAlignment.Center; panel.Children.Add(arrow); }
        return panel;
    }

    public static Button IconButton(string label, string icon, Action click, string id)
    {
        var button = Button(label, click, id);
        button.Content = Icons.Make(icon, 17);
        button.Padding = new Thickness(7); button.MinWidth = 34; button.Margin = new Thickness(0, 0, 4, 0);
        button.ToolTip = L.T(label);
        return button;
    }

    public static void Error(Window owner, Exception error) =>
        MessageBox.Show(owner, error.Message, L.T("操作未完成"), MessageBoxButton.OK, MessageBoxImage.Warning);

    public static bool Confirm(Window owner, string message) =>
        MessageBox.Show(owner, L.T(message), "Valdenia", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

    public static Border Card(UIElement child, double padding) => new()
    {
        Child = child, Padding = new Thickness(padding), Background = Surface, BorderBrush = Line,
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Center,
    };

    public static Effect SoftShadow() => new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Direction = 270, Opacity = .14, Color = Colors.Black };

    /// <summary>
    /// Adds the font resource and the CaptureCard style that the basket's gallery cards use.
    /// </summary>
    public static void Apply(Application application)
    {
        application.Resources[UiTypography.ResourceKey] = UiTypography.Family;
        application.Resources["CaptureCard"] = XamlReader.Parse(
            "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ListBoxItem\">" +
            "<Setter Property=\"Margin\" Value=\"6\"/><Setter Property=\"Padding\" Value=\"10\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
            "<Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ListBoxItem\">" +
            "<Border x:Name=\"Card\" Background=\"White\" BorderBrush=\"#E0E4EA\" BorderThickness=\"1\" CornerRadius=\"9\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Card\" Property=\"BorderBrush\" Value=\"#A9C1F2\"/></Trigger>" +
            "<Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Card\" Property=\"BorderBrush\" Value=\"#2F6FE4\"/><Setter TargetName=\"Card\" Property=\"BorderThickness\" Value=\"2\"/><Setter TargetName=\"Card\" Property=\"Background\" Value=\"#F1F6FF\"/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
    }
}

/// <summary>
/// The interface font for the current language, kept in the application resources so a language
/// change reaches every control that refers to it.
/// </summary>
public static class UiTypography
{
    internal const string ResourceKey = "UiFontFamily";
    public static FontFamily Family => new(L.Language switch
    {
        "zh-CN" => "Microsoft YaHei UI, Segoe UI",
        "zh-TW" => "Microsoft JhengHei UI, Segoe UI",
        "ja" => "Yu Gothic UI, Meiryo UI, Segoe UI",
        "ko" => "Malgun Gothic, Segoe UI",
        _ => "Segoe UI, Microsoft YaHei UI",
    });
    public static void RefreshResources()
    {
        if (Application.Current is { } application) application.Resources[ResourceKey] = Family;
    }
}
