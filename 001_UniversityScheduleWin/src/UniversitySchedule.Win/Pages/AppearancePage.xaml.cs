/*
 * Binds the appearance settings (theme, pure black, transparency on/off and effect) to this page's
 * controls. Each user change writes to AppState.Data.Settings and saves at once. While OnLoaded
 * copies settings into the controls, _loading makes the change handlers return early, so
 * initialisation is not written back. While loaded, the page listens to AppState.DataChanged and
 * re-syncs only the theme selection. It unsubscribes on unload.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Pages;

public sealed partial class AppearancePage : Page, ICrumbProvider
{
    /// <summary>
    /// True only while OnLoaded pushes settings into controls; each handler returns early on it.
    /// </summary>
    private bool _loading;

    public AppearancePage()
    {
        InitializeComponent();
    }

    private AppSettings Settings => AppState.Data.Settings;

    public IReadOnlyList<string> Crumbs() => new[] { "我的", "外观" };

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Paired with the removal in OnUnloaded, so the static event does not keep calling an
        // unloaded page.
        AppState.DataChanged += OnAppDataChanged;
        _loading = true;
        try
        {
            SyncTheme();
            PureBlackSwitch.IsOn = Settings.PureBlack;
            TransparencySwitch.IsOn = Settings.BlurEnabled;
            BuildEffectBox();
            SyncEffectBox();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Labels for the theme options.
    /// </summary>
    public static string ThemeLabel(string? mode) => mode switch
    {
        "light" => "浅色模式",
        "dark" => "深色模式",
        _ => "跟随系统",
    };

    /// <summary>
    /// Any value other than "light" or "dark", including null, selects index 0.
    /// </summary>
    private void SyncTheme() => ThemeBox.SelectedIndex = Settings.Theme switch
    {
        "light" => 1,
        "dark" => 2,
        _ => 0,
    };

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppState.DataChanged -= OnAppDataChanged;

    /// <summary>
    /// Runs outside _loading. The resulting OnThemeChanged is stopped by its equality check when
    /// the selected tag matches the stored theme, so no extra save happens.
    /// </summary>
    private void OnAppDataChanged() => SyncTheme();

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // An item without a string tag counts as "system".
        var tag = (ThemeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "system";
        if (string.Equals(Settings.Theme, tag, StringComparison.Ordinal)) return;
        Settings.Theme = tag;
        Commit();
    }

    private void OnPureBlackToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.PureBlack = PureBlackSwitch.IsOn;
        Commit();
    }

    /// <summary>
    /// Only effects the platform supports appear, so nothing offered here can
    /// silently degrade to something else.
    /// </summary>
    private void BuildEffectBox()
    {
        EffectBox.Items.Clear();
        foreach (var item in Transparency.Available())
        {
            EffectBox.Items.Add(new ComboBoxItem { Content = Transparency.Label(item), Tag = item });
        }
    }

    private void SyncEffectBox()
    {
        // The stored value is normalised before matching tags. If no offered effect matches, the
        // first item is selected. Settings are not rewritten here.
        var current = Transparency.Normalize(Settings.Transparency);
        for (int i = 0; i < EffectBox.Items.Count; i++)
        {
            if (EffectBox.Items[i] is ComboBoxItem item && item.Tag is string tag && tag == current)
            {
                EffectBox.SelectedIndex = i;
                break;
            }
        }
        if (EffectBox.SelectedIndex < 0 && EffectBox.Items.Count > 0)
        {
            EffectBox.SelectedIndex = 0;
        }
        // The effect choice is editable only while the transparency switch is on.
        EffectBox.IsEnabled = TransparencySwitch.IsOn;
    }

    private void OnTransparencyToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.BlurEnabled = TransparencySwitch.IsOn;
        EffectBox.IsEnabled = TransparencySwitch.IsOn;
        Commit();
    }

    private void OnEffectChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Ignores a selection that has no string tag, e.g. none after the list is cleared.
        if (EffectBox.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        if (string.Equals(Settings.Transparency, tag, StringComparison.Ordinal)) return;
        Settings.Transparency = tag;
        Commit();
    }

    private void Commit() => AppState.Save();
}
