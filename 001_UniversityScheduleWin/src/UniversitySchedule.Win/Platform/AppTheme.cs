/*
 * Applies appearance settings at the resource level. AppTheme derives the accent from the system
 * accent palette and pushes it into the shared AccentBrush. AppFont sets the content font stack.
 * Transparency maps the stored backdrop setting to a SystemBackdrop and a display label, and
 * limits choices to what the machine supports.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace UniversitySchedule.Win.Platform;

/// <summary>强调色：取系统强调色，深色下用浅一档、浅色下用深一档，写进 App.xaml 的 AccentBrush。</summary>
public static class AppTheme
{
    public static Color Accent { get; private set; } = Color.FromArgb(255, 0, 120, 212);

    /// <summary>按当前主题偏好（跟随系统时看系统）刷新强调色。</summary>
    public static void Apply() => RefreshAccent();

    /// <summary>系统强调色变了（SystemThemeWatcher 在 UI 线程回调）。</summary>
    public static void RefreshAccent()
    {
        try
        {
            // An explicit theme preference wins; anything else falls back to the current system
            // theme.
            var dark = AppState.Data.Settings.Theme switch
            {
                "dark" => true,
                "light" => false,
                _ => SystemThemeWatcher.IsDark(),
            };
            // A lighter accent shade is used on dark backgrounds and a darker shade on light ones,
            // to keep contrast.
            Accent = new UISettings().GetColorValue(dark ? UIColorType.AccentLight2 : UIColorType.AccentDark1);
            // The existing brush is changed in place, so everything already bound to AccentBrush
            // updates without reloading resources; without the resource, only Accent changes.
            if (Application.Current?.Resources.TryGetValue("AccentBrush", out var value) == true && value is SolidColorBrush brush)
                brush.Color = Accent;
        }
        catch { /* 取不到系统强调色时沿用上一次的 */ }
    }
}

/// <summary>应用字体：西文用 Segoe UI Variable，中文回落到微软雅黑。</summary>
public static class AppFont
{
    public static void Apply()
    {
        try
        {
            Application.Current.Resources["ContentControlThemeFontFamily"] =
                new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");
        }
        catch { /* 字体资源设置失败就用系统默认 */ }
    }
}

/// <summary>窗口背景材质：AppSettings.Transparency 的取值（mica / mica-alt / acrylic）与对应的 SystemBackdrop。</summary>
public static class Transparency
{
    public const string Mica = "mica";
    public const string MicaAlt = "mica-alt";
    public const string Acrylic = "acrylic";

    /// <summary>
    /// Unknown, empty or null values become "mica", so stored settings from any source always map
    /// to one of the three values.
    /// </summary>
    public static string Normalize(string? value) => value is MicaAlt or Acrylic ? value : Mica;

    public static bool Supported(string value)
    {
        try
        {
            // Mica and mica-alt share the Mica support check; any exception from the probe counts
            // as unsupported.
            return Normalize(value) == Acrylic
                ? Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController.IsSupported()
                : Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported();
        }
        catch { return false; }
    }

    public static SystemBackdrop Create(string value) => Normalize(value) switch
    {
        Acrylic => new DesktopAcrylicBackdrop(),
        MicaAlt => new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt },
        _ => new MicaBackdrop(),
    };

    public static string Label(string value) => Normalize(value) switch
    {
        Acrylic => "亚克力",
        MicaAlt => "云母（深）",
        _ => "云母",
    };

    /// <summary>本机支持的材质，设置页只列这些。</summary>
    public static IEnumerable<string> Available() => new[] { Mica, MicaAlt, Acrylic }.Where(Supported);
}
