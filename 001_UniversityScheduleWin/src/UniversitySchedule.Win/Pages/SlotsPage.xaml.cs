/*
 * Lists the timetable's class periods (slots) as rows and lets the user add, edit and delete them
 * through dialogs. Each change is made directly on AppState.Data.Slots and then saved with
 * AppState.Save. The page redraws the whole list through RebuildSlots when it loads and each time
 * AppState.DataChanged fires while it is shown. Each row's buttons are bound to the slot object
 * they were built for. Deleting from a row asks for confirmation, while deleting from the edit
 * dialog does not.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Pages;

/// <summary>时间表设置页：维护课程与调课会引用的节次。</summary>
public sealed partial class SlotsPage : Page, ICrumbProvider
{
    public SlotsPage() => InitializeComponent();

    public IReadOnlyList<string> Crumbs() => ["我的", "课程管理", "时间表"];

    private AppData Data => AppState.Data;

    /// <summary>
    /// The handler is added on Loaded and removed on Unloaded, so the static AppState event stops
    /// rebuilding this page once it leaves the tree; each load is paired with one removal.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AppState.DataChanged += OnDataChanged;
        RebuildSlots();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppState.DataChanged -= OnDataChanged;

    private void OnDataChanged() => RebuildSlots();

    private void RebuildSlots()
    {
        // Every call clears the list and redraws it from scratch rather than patching rows, and an
        // empty slot list shows only the placeholder text.
        SlotList.Children.Clear();
        if (Data.Slots.Count == 0)
        {
            SlotList.Children.Add(new TextBlock
            {
                Text = "还没有节次，点右上角「添加节次」。",
                FontSize = 12,
                Foreground = new SolidColorBrush(MutedColor),
                Margin = new Thickness(0, 8, 0, 8),
            });
            return;
        }

        // The index is passed along only so that each row can decide whether it draws a divider
        // above itself.
        for (var i = 0; i < Data.Slots.Count; i++)
            SlotList.Children.Add(CreateSlotRow(Data.Slots[i], i));
    }

    private FrameworkElement CreateSlotRow(SlotItem slot, int index)
    {
        var main = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        main.Children.Add(new TextBlock { Text = slot.Name, FontSize = 14, Foreground = new SolidColorBrush(PrimaryColor) });
        main.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(slot.TimeText) ? "未填写时间" : slot.TimeText,
            FontSize = 11,
            Foreground = new SolidColorBrush(MutedColor),
        });

        var editBtn = new Button
        {
            Content = "编辑",
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
        };
        // The lambda captures this slot object, so Edit always acts on the item the row was built
        // for, whatever its position is at click time.
        editBtn.Click += async (_, _) => await EditSlotAsync(slot);

        var deleteBtn = new Button
        {
            Content = "删除",
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
        };
        deleteBtn.Click += async (_, _) => await DeleteSlotAsync(slot);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(editBtn);
        actions.Children.Add(deleteBtn);

        var row = new Grid { Padding = new Thickness(0, 9, 0, 9) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(main, 0);
        row.Children.Add(main);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        // The top border is set only from the second row on. With three rows, index 0 gets
        // thickness 0 and indices 1 and 2 get 1, so dividers appear only between rows.
        return new Border
        {
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(0, index == 0 ? 0 : 1, 0, 0),
            Child = row,
        };
    }

    private async void OnAddSlot(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new slot. A WinUI 3 ContentDialog needs XamlRoot set
        // before it can show, and RequestedTheme makes it match the page's current theme.
        var dlg = new SlotEditDialog(null) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        // If the dialog is cancelled or returns a null Result, nothing changes. The new slot is
        // appended, so the positions of existing slots stay the same.
        if (await dlg.ShowAsync() == ContentDialogResult.Primary && dlg.Result is not null)
        {
            Data.Slots.Add(dlg.Result);
            AppState.Save();
        }
    }

    private async System.Threading.Tasks.Task EditSlotAsync(SlotItem slot)
    {
        var dlg = new SlotEditDialog(slot) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        var result = await dlg.ShowAsync();
        if (result == ContentDialogResult.Primary && dlg.Result is not null)
        {
            // The slot is replaced in place so that it keeps its position. If the slot is no
            // longer in the list, nothing is replaced, but Save still runs.
            var idx = Data.Slots.IndexOf(slot);
            if (idx >= 0)
                Data.Slots[idx] = dlg.Result;
            AppState.Save();
            return;
        }

        // The edit dialog's secondary button means delete. That dialog already acted as the
        // confirmation, so the second prompt is skipped.
        if (result == ContentDialogResult.Secondary)
            await DeleteSlotAsync(slot, confirm: false);
    }

    // 节次引用按在列表中的位置（下标）存于各课程/调课，增删会改变下标，删除仍需确认。
    private async System.Threading.Tasks.Task DeleteSlotAsync(SlotItem slot, bool confirm = true)
    {
        if (confirm)
        {
            var idx = Data.Slots.IndexOf(slot);
            // The stronger warning appears only if some course's resolved indices include this
            // slot's position. A slot not found in the list (idx -1) gets the plain prompt.
            var any = idx >= 0 && Data.Courses.Any(c => SlotMath.ResolveIndices(c.Slot, Data.Slots).Contains(idx));
            var message = any ? "删除后，使用该节次的课程可能无法在课表上显示。确定删除吗？" : $"确定删除「{slot.Name}」吗？";
            var dlg = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = "删除节次",
                Content = message,
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary)
                return;
        }

        Data.Slots.Remove(slot);
        AppState.Save();
    }

    // MARK: 颜色

    private bool IsDark => ActualTheme == ElementTheme.Dark;
    /// <summary>
    /// The theme is read when each brush is created, so rows already built keep their colours until
    /// the next rebuild.
    /// </summary>
    private Color PrimaryColor => IsDark ? Color.FromArgb(0xFF, 0xE6, 0xE8, 0xEA) : Color.FromArgb(0xFF, 0x33, 0x33, 0x33);
    private Color MutedColor => IsDark ? Color.FromArgb(0xFF, 0x9B, 0xA4, 0xAD) : Color.FromArgb(0xFF, 0x88, 0x88, 0x88);
    private Color DividerColor => IsDark ? Color.FromArgb(0xFF, 0x2A, 0x2F, 0x34) : Color.FromArgb(0xFF, 0xE3, 0xE8, 0xED);
}
