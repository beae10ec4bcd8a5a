/*
 * A clickable menu row whose properties write straight through to named XAML parts (icon glyph,
 * title, optional subtitle, divider, chevron) and whose inner click is re-raised as its own Click
 * event.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace UniversitySchedule.Win.Controls;

/// <summary>课表⋮菜单行：FontIcon + 标题 + 副标题 + 右侧“›”。</summary>
public sealed partial class MenuRow : UserControl
{
    public MenuRow()
    {
        InitializeComponent();
    }

    public string Title { get => TitleText.Text; set => TitleText.Text = value; }
    public string Glyph { get => GlyphIcon.Glyph; set => GlyphIcon.Glyph = value; }

    public string? Subtitle
    {
        get => SubtitleText.Text;
        set
        {
            // Null is stored as "", so the getter returns "" rather than null after a null set; a
            // blank subtitle is collapsed so it takes no space.
            SubtitleText.Text = value ?? "";
            SubtitleText.Visibility = string.IsNullOrWhiteSpace(value)
                ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>是否显示分割线。</summary>
    public bool ShowDivider
    {
        get => Divider.Visibility == Visibility.Visible;
        set => Divider.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>是否显示右侧箭头。</summary>
    public bool ShowChevron
    {
        get => Chevron.Visibility == Visibility.Visible;
        set => Chevron.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>透传 ButtonBase.Click，调用方 row.Click += handler。</summary>
    public event RoutedEventHandler? Click;

    /// <summary>
    /// Re-raised with the row as sender, so handlers see the MenuRow rather than the inner button.
    /// </summary>
    private void OnClick(object sender, RoutedEventArgs e) => Click?.Invoke(this, e);
}
