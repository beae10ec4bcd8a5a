/*
 * Shows the user's holidays as a list of cards, each giving the name, the days off and any make-up
 * class days, with buttons to edit or delete it. Every change goes into AppState.Data.Holidays and
 * is then persisted with AppState.Save. The page does not redraw itself after a save. Instead,
 * Refresh rebuilds the whole list whenever AppState.DataChanged fires or the theme changes. The
 * subscription to DataChanged lasts only from Loaded to Unloaded.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Pages;

public sealed partial class HolidayPage : Page, ICrumbProvider
{
    public HolidayPage()
    {
        InitializeComponent();
        // 主题切换时重建卡片，保证颜色立刻跟随主题。
        ActualThemeChanged += (_, _) => Refresh();
    }

    /// <summary>
    /// Fixed path segments this page reports through ICrumbProvider.
    /// </summary>
    public IReadOnlyList<string> Crumbs() => ["我的", "课程管理", "节假日"];

    /// <summary>
    /// Read through AppState on each access, so if the shared data object is replaced, the page
    /// uses the new one.
    /// </summary>
    private AppData Data => AppState.Data;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Paired with the unsubscribe in OnUnloaded so a page that is no longer shown stops
        // rebuilding itself on data changes.
        AppState.DataChanged += OnDataChanged;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppState.DataChanged -= OnDataChanged;

    private void OnDataChanged() => Refresh();

    private void Refresh()
    {
        // Clearing first means the rebuild never leaves duplicate cards, however often Refresh
        // runs.
        ListPanel.Children.Clear();
        EmptyState.Visibility = Data.Holidays.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var item in Data.Holidays)
        {
            ListPanel.Children.Add(CreateCard(item));
        }
    }

    private FrameworkElement CreateCard(HolidayItem item)
    {
        // Brushes are built from the theme-dependent colour properties when the card is created,
        // so cards must be rebuilt to pick up a new theme.
        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Name) ? "未命名节假日" : item.Name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(PrimaryColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        info.Children.Add(new TextBlock
        {
            Text = $"放假 {SchoolDate.Short(item.OffStart)} ~ {SchoolDate.Short(item.OffEnd)}",
            FontSize = 12.5,
            Foreground = new SolidColorBrush(AccentColor),
        });
        if (item.Makeups.Count > 0)
        {
            // 把每个补课对照（补课日 ← 被替换日）串起来展示。
            var makeupText = string.Join("、", item.Makeups.Select(
                m => $"{SchoolDate.Short(m.Date)} 上 {SchoolDate.Short(m.SourceDate)} 的课"));
            info.Children.Add(new TextBlock
            {
                Text = $"补课：{makeupText}",
                FontSize = 12,
                Foreground = new SolidColorBrush(MutedColor),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        else
        {
            info.Children.Add(new TextBlock
            {
                Text = "未设置补课日",
                FontSize = 12,
                Foreground = new SolidColorBrush(MutedColor),
            });
        }

        var editButton = new Button
        {
            Content = "编辑",
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
        };
        // The handler keeps a reference to this item, so edit and delete act on the object the
        // card was built from.
        editButton.Click += async (_, _) => await EditAsync(item);

        var deleteButton = new Button
        {
            Content = "删除",
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
        };
        deleteButton.Click += async (_, _) => await DeleteAsync(item);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(editButton);
        actions.Children.Add(deleteButton);

        // The star column gives the text all the width the buttons do not need, and the name line
        // trims with an ellipsis rather than pushing the buttons off the card.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        info.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(info, 0);
        row.Children.Add(info);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        return new Border
        {
            Padding = new Thickness(16, 12, 10, 12),
            Background = new SolidColorBrush(CardColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = row,
        };
    }

    private async void OnAddHoliday(object sender, RoutedEventArgs e)
    {
        await ShowAddAsync();
    }

    private async Task ShowAddAsync()
    {
        // A null argument asks the dialog for a new holiday. WinUI dialogs need the page's
        // XamlRoot, and the page's theme is passed on to match.
        var dialog = new HolidayEditDialog(null) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        var result = await dialog.ShowAsync();
        // Nothing is added unless the user confirmed and the dialog produced a result.
        if (result == ContentDialogResult.Primary && dialog.Result is not null)
        {
            Data.Holidays.Add(dialog.Result);
            AppState.Save();
        }
    }

    private async Task EditAsync(HolidayItem item)
    {
        var dialog = new HolidayEditDialog(item) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && dialog.Result is not null)
        {
            // Replacing at the same index keeps the list order. If the item can no longer be
            // found, the result is appended instead of being lost.
            var index = Data.Holidays.IndexOf(item);
            if (index >= 0)
            {
                Data.Holidays[index] = dialog.Result;
            }
            else
            {
                Data.Holidays.Add(dialog.Result);
            }
            AppState.Save();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // 编辑对话框内点「删除」，直接删除，免去二次确认。
            await DeleteAsync(item, confirm: false);
        }
    }

    private async Task DeleteAsync(HolidayItem item, bool confirm = true)
    {
        if (confirm)
        {
            // Close is the default button, so pressing Enter cancels rather than deletes.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = "删除节假日",
                Content = $"确定删除「{(string.IsNullOrWhiteSpace(item.Name) ? "未命名节假日" : item.Name)}」吗？课表会恢复显示这些日期的课程。",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }
        }
        // Also reached from the edit dialog's delete action with confirm set to false, skipping
        // the prompt above.
        Data.Holidays.Remove(item);
        AppState.Save();
    }

    private bool IsDark => ActualTheme == ElementTheme.Dark;
    /// <summary>
    /// Each colour is fully opaque and has a dark and a light value chosen by IsDark. Accent is the
    /// exception and comes from AppTheme in both themes.
    /// </summary>
    private Windows.UI.Color PrimaryColor => IsDark ? Windows.UI.Color.FromArgb(0xFF, 0xE6, 0xE8, 0xEA) : Windows.UI.Color.FromArgb(0xFF, 0x33, 0x33, 0x33);
    private Windows.UI.Color MutedColor => IsDark ? Windows.UI.Color.FromArgb(0xFF, 0x9B, 0xA4, 0xAD) : Windows.UI.Color.FromArgb(0xFF, 0x88, 0x88, 0x88);
    private Windows.UI.Color AccentColor => AppTheme.Accent;
    private Windows.UI.Color CardColor => IsDark ? Windows.UI.Color.FromArgb(0xFF, 0x1F, 0x24, 0x29) : Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
    private Windows.UI.Color DividerColor => IsDark ? Windows.UI.Color.FromArgb(0xFF, 0x2A, 0x2F, 0x34) : Windows.UI.Color.FromArgb(0xFF, 0xE3, 0xE8, 0xED);
}
