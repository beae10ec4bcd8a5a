/*
 * Lets the user pick a course colour from a ComboBox that holds an "auto" entry, one entry per
 * CoursePalette swatch and a final "custom" entry backed by a ColorPicker. The value is exchanged
 * as a string: the "auto" tag, or "#bg,#fg", where the custom entry derives the foreground from
 * the picker colour through CoursePalette.ReadableForeground. The SelectedColor setter maps an
 * incoming string back to a matching preset, or to the custom entry with the picker pre-filled.
 * The shared _suppress flag stops the selection handler from reacting while code changes the
 * selection. The swatch and preview follow every picker change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using Windows.Foundation;
using Windows.UI;

namespace UniversitySchedule.Win.Controls;

public sealed partial class CourseColorField : UserControl
{
    /// <summary>
    /// Tag of the first entry; SelectedColor returns it when nothing is selected, when the tag is
    /// missing, or after an unparsable value.
    /// </summary>
    private const string AutoTag = "auto";
    /// <summary>
    /// Marks the custom entry; its stored tag is never returned, because the getter encodes the
    /// picker colour instead.
    /// </summary>
    private const string CustomTag = "custom";
    /// <summary>
    /// Kept so it can be selected and repainted after construction; it is always the last item in
    /// ColorBox.
    /// </summary>
    private readonly ComboBoxItem _customItem;
    private readonly Border _customSwatch;
    /// <summary>
    /// True while code, not the user, changes ColorBox.SelectedIndex, so OnColorSelectionChanged
    /// returns without toggling the panel.
    /// </summary>
    private bool _suppress;

    public CourseColorField()
    {
        InitializeComponent();
        // The order matters: auto must be index 0 and custom the last index, because the
        // SelectedColor setter selects by those positions.
        ColorBox.Items.Add(MakeAutoItem());
        foreach (var s in CoursePalette.Swatches)
            ColorBox.Items.Add(MakePresetItem(s.Name, s.HexBg, s.HexBg + "," + s.HexFg));
        (_customItem, _customSwatch) = MakeCustomItem();
        ColorBox.Items.Add(_customItem);

        // Suppressed so the initial selection of auto does not run the selection handler.
        _suppress = true;
        ColorBox.SelectedIndex = 0;
        // Seeds the picker with a palette colour, so choosing custom before any edit starts from a
        // real swatch colour.
        Picker.Color = ParseColor(CoursePalette.Swatches[5].HexBg);
        _suppress = false;
        UpdatePreview(Picker.Color);
    }

    /// <summary>当前选择：auto / "#FE842E,#FFFFFF" / custom(取色器当前色派生)。</summary>
    public string SelectedColor
    {
        get
        {
            // No ComboBoxItem selected counts as auto.
            if (ColorBox.SelectedItem is not ComboBoxItem item) return AutoTag;
            var tag = item.Tag as string ?? AutoTag;
            // For custom the result is computed fresh from the picker, e.g. picker (254,132,46)
            // gives "#FE842E," plus its readable foreground.
            return tag == CustomTag ? Encode(Picker.Color) : tag;
        }
        set
        {
            _suppress = true;
            try
            {
                // Anything TryParse rejects, including "auto", selects the auto entry.
                if (!CoursePalette.TryParse(value, out var bg, out var fg))
                {
                    ColorBox.SelectedIndex = 0; // auto / 无效
                    ShowCustomPanel(false);
                    return;
                }
                var key = bg + "," + fg;
                // Matching is case-insensitive, so "#fe842e,#ffffff" selects the same preset as
                // "#FE842E,#FFFFFF"; the first match wins.
                for (var i = 0; i < ColorBox.Items.Count; i++)
                    if (ColorBox.Items[i] is ComboBoxItem ci && string.Equals(ci.Tag as string, key, StringComparison.OrdinalIgnoreCase))
                    {
                        ColorBox.SelectedIndex = i;
                        ShowCustomPanel(false);
                        return;
                    }
                // 非预设：落到「自定义」并预填取色器
                var c = ParseColor(bg);
                Picker.Color = c;
                // Removes the placeholder icon so the swatch shows the colour itself.
                _customSwatch.Child = null;
                _customSwatch.Background = new SolidColorBrush(c);
                ColorBox.SelectedIndex = ColorBox.Items.Count - 1;
                ShowCustomPanel(true);
                UpdatePreview(c);
            }
            finally { _suppress = false; }
        }
    }

    private void OnColorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        var show = (ColorBox.SelectedItem as ComboBoxItem)?.Tag as string == CustomTag;
        ShowCustomPanel(show);
        if (show)
        {
            _customSwatch.Child = null;
            _customSwatch.Background = new SolidColorBrush(Picker.Color);
            UpdatePreview(Picker.Color);
        }
    }

    /// <summary>
    /// Runs whether or not custom is selected, so the custom swatch always reflects the latest
    /// picker colour.
    /// </summary>
    private void OnPickerColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        _customSwatch.Child = null;
        _customSwatch.Background = new SolidColorBrush(args.NewColor);
        UpdatePreview(args.NewColor);
    }

    private void ShowCustomPanel(bool show) => CustomPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    private void UpdatePreview(Color color)
    {
        var hex = HexOf(color);
        Preview.Background = new SolidColorBrush(color);
        // Preview text uses the same foreground rule that Encode stores, so the preview matches
        // the saved pair.
        PreviewText.Foreground = new SolidColorBrush(ParseColor(CoursePalette.ReadableForeground(hex)));
    }

    // —— 色块：色板 / 自动 / 自定义 —— //
    private static ComboBoxItem MakeAutoItem() => Wrap(new Border
    {
        Width = 16, Height = 16, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
        Background = AutoBrush(), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
    }, "自动", AutoTag, "自动颜色（按课程轮换色板）");

    private static ComboBoxItem MakePresetItem(string name, string hexBg, string tag) => Wrap(new Border
    {
        Width = 16, Height = 16, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(ParseColor(hexBg)),
        BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
    }, name, tag, name);

    private static (ComboBoxItem, Border) MakeCustomItem()
    {
        var swatch = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(18, 0, 0, 0)),
            Child = new FontIcon { Glyph = "\uE790", FontSize = 11 },
        };
        // The swatch is returned as well so that later code can repaint it without searching the
        // item's content.
        return (Wrap(swatch, "自定义…", CustomTag, "自定义颜色"), swatch);
    }

    /// <summary>色块+文字的下拉行（WinUI 3 ComboBoxItem 无 Text/Icon 属性，需自定义 Content）。</summary>
    private static ComboBoxItem Wrap(UIElement swatch, string text, string tag, string automationName)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(swatch);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        // The Tag string is the item's value; SelectedColor reads it back directly.
        var item = new ComboBoxItem { Content = panel, Tag = tag };
        AutomationProperties.SetName(item, automationName);
        return item;
    }

    private static Brush AutoBrush() => new LinearGradientBrush
    {
        StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
        GradientStops =
        {
            new GradientStop { Color = ParseColor("#FF5252"), Offset = 0.0 },
            new GradientStop { Color = ParseColor("#FFD54F"), Offset = 0.3 },
            new GradientStop { Color = ParseColor("#66BB6A"), Offset = 0.55 },
            new GradientStop { Color = ParseColor("#29B6F6"), Offset = 0.78 },
            new GradientStop { Color = ParseColor("#AB47BC"), Offset = 1.0 },
        },
    };

    // 自定义：把取色器当前色派生为 "#RRGGBB,#文字"
    private static string Encode(Color color)
    {
        var bg = HexOf(color);
        return bg + "," + CoursePalette.ReadableForeground(bg);
    }

    /// <summary>
    /// Alpha is dropped, so a translucent picker colour is stored as opaque.
    /// </summary>
    private static string HexOf(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private static Color ParseColor(string hex)
    {
        // Leading '#' characters and whitespace are stripped. Any other length, or non-hex digits
        // (which make Convert.ToByte throw), falls back to opaque gray (128,128,128).
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length != 6) return Color.FromArgb(255, 128, 128, 128);
        try { return Color.FromArgb(255, Convert.ToByte(h[..2], 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16)); }
        catch { return Color.FromArgb(255, 128, 128, 128); }
    }
}
