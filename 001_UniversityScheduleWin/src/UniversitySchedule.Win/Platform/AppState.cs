/*
 * Gives pages one access point to the app data held by App.Store. Writes go through Save, which
 * persists and then raises DataChanged so subscribed pages can rebuild.
 */
using Microsoft.UI.Xaml;
using UniversitySchedule.Core;

namespace UniversitySchedule.Win.Platform;

/// <summary>各页访问应用数据的入口：就是 App.Store 那一份，保存后通知订阅者刷新。</summary>
public static class AppState
{
    public static AppData Data => App.Store.Data;

    /// <summary>每次 Save 之后触发（在调用 Save 的线程上，即 UI 线程）。</summary>
    public static event Action? DataChanged;

    public static void Save()
    {
        // The event fires only after the store's Save returns; if Save throws, subscribers are not
        // notified.
        App.Store.Save();
        DataChanged?.Invoke();
    }

    /// <summary>主题偏好：system / light / dark；赋值即保存。</summary>
    public static string Theme
    {
        get => Data.Settings.Theme;
        set
        {
            Data.Settings.Theme = value;
            Save();
        }
    }

    /// <summary>
    /// Any value other than "light" or "dark", including "system", maps to Default, which makes the
    /// element follow the system theme.
    /// </summary>
    public static ElementTheme ElementThemeFor(string theme) => theme switch
    {
        "light" => ElementTheme.Light,
        "dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };
}
