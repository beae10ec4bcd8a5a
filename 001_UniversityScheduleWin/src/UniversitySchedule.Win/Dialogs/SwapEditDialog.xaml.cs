/*
 * Edits one class swap. It has a source date, a set of source periods, and one or more targets,
 * each with a date, periods and an optional room. Each chip's Checked and Unchecked handlers write
 * straight into a HashSet, so those sets hold the selection that the primary button reads. Target
 * editors live in _targets, and RebuildTargets redraws TargetPanel from that list in order. The
 * primary click checks inputs and stops at the first failure. It then orders periods by the
 * timetable, drops duplicate targets and rejects a swap identical to its source before filling
 * Result.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Dialogs;

/// <summary>添加/编辑一次调课;源日期 + 源节次 chip,可叠加多个去处(日期 + 节次 chip + 教室)。</summary>
public sealed partial class SwapEditDialog : ContentDialog
{
    private readonly SwapItem? _original;
    private readonly IReadOnlyList<SlotItem> _slots;
    private readonly List<string> _slotNames;
    /// <summary>
    /// Holds the selected source period names with ordinal comparison. The chip handlers built from
    /// BuildChipGrid add to it and remove from it.
    /// </summary>
    private readonly HashSet<string> _sourceSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in the same order as TargetPanel. After construction and after every removal it holds
    /// at least one editor.
    /// </summary>
    private readonly List<TargetEditor> _targets = [];

    public SwapEditDialog(SwapItem? item)
    {
        InitializeComponent();
        _original = item;
        _slots = AppState.Data.Slots;
        // This is a copy of the period names taken when the dialog opens. Chips and save-time
        // ordering both use it.
        _slotNames = _slots.Select(s => s.Name).ToList();
        Title = item is null ? "添加调课" : "编辑调课";
        SecondaryButtonText = item is null ? "" : "删除";

        // Called first so that the panel shows either the chips or the empty-timetable notice even
        // for a new swap.
        BuildSourceChips();
        if (item is not null)
        {
            NameBox.Text = item.Name;
            // If the saved date does not parse, the picker stays empty and saving fails with the
            // source-date message.
            if (SchoolDate.TryParse(item.SourceDate, out var sourceDate))
                SourceDatePicker.Date = ToOffset(sourceDate);
            foreach (var name in item.SourceSlots)
                _sourceSlots.Add(name);
            // Chips read IsChecked from the set only when built, so they are rebuilt after the
            // saved names are added. A saved name that is not in _slotNames has no chip and is
            // dropped on save.
            BuildSourceChips();
            foreach (var target in item.Targets)
                _targets.Add(CreateTargetEditor(target));
        }

        if (_targets.Count == 0)
            _targets.Add(CreateTargetEditor(null));
        RebuildTargets();

        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    /// <summary>验证通过后产出的调课条目。</summary>
    public SwapItem? Result { get; private set; }

    private void BuildSourceChips()
    {
        SourceSlotPanel.Children.Clear();
        if (_slotNames.Count == 0)
        {
            SourceSlotPanel.Children.Add(new TextBlock
            {
                Text = "还没有时间表，请先到「时间表」添加节次。",
                FontSize = 12,
                Foreground = new SolidColorBrush(DangerColor),
            });
            return;
        }
        SourceSlotPanel.Children.Add(BuildChipGrid(_slotNames, _sourceSlots));
    }

    /// <summary>多选节次都以 WinUI ToggleButton 网格呈现,每行四列等分宽度。</summary>
    private FrameworkElement BuildChipGrid(IEnumerable<string> names, HashSet<string> selected)
    {
        // Lays chips out in rows of four equal star columns. For example, six names give two rows,
        // and the second row fills only columns 0 and 1, so chip widths stay equal.
        var container = new StackPanel { Spacing = 6 };
        Grid? row = null;
        var column = 0;
        foreach (var name in names)
        {
            if (row is null || column >= 4)
            {
                row = new Grid { ColumnSpacing = 6 };
                for (var c = 0; c < 4; c++)
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                container.Children.Add(row);
                column = 0;
            }
            var chip = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = name,
                IsChecked = selected.Contains(name),
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(8),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            // Each chip's handlers change the caller's set directly, so nothing else needs to
            // gather the selection later.
            var slotName = name;
            chip.Checked += (_, _) => selected.Add(slotName);
            chip.Unchecked += (_, _) => selected.Remove(slotName);
            Grid.SetColumn(chip, column);
            row.Children.Add(chip);
            column += 1;
        }
        return container;
    }

    /// <summary>
    /// Builds one target card, filled from a saved target or left blank. editor.Slots is filled
    /// before BuildChipGrid runs so that the saved periods appear checked.
    /// </summary>
    private TargetEditor CreateTargetEditor(SwapTarget? source)
    {
        var datePicker = new CalendarDatePicker
        {
            Header = "调到哪天",
            PlaceholderText = "选择日期",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
        };
        var roomBox = new TextBox
        {
            Header = "教室（留空则沿用原教室）",
            PlaceholderText = "可不填",
        };
        var editor = new TargetEditor
        {
            Date = datePicker,
            Room = roomBox,
        };
        if (source is not null)
        {
            // An unparseable target date leaves this picker empty, and saving then fails with the
            // per-target date message.
            if (SchoolDate.TryParse(source.Date, out var targetDate))
                datePicker.Date = ToOffset(targetDate);
            roomBox.Text = source.Room;
            foreach (var name in source.Slots)
                editor.Slots.Add(name);
        }

        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(datePicker);
        content.Children.Add(new TextBlock
        {
            Text = "调到第几节（可多选）",
            FontSize = 12,
            Foreground = new SolidColorBrush(MutedColor),
        });
        content.Children.Add(BuildChipGrid(_slotNames, editor.Slots));
        content.Children.Add(roomBox);

        var removeButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        ToolTipService.SetToolTip(removeButton, "删除这个去处");
        removeButton.Click += (_, _) =>
        {
            // Removing the last card adds a blank one, so at least one target is always shown.
            _targets.Remove(editor);
            if (_targets.Count == 0) _targets.Add(CreateTargetEditor(null));
            RebuildTargets();
        };

        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(content, 0);
        row.Children.Add(content);
        Grid.SetColumn(removeButton, 1);
        row.Children.Add(removeButton);

        editor.Root = new Border
        {
            Background = new SolidColorBrush(TintColor),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 8, 10),
            Child = row,
        };
        return editor;
    }

    private void RebuildTargets()
    {
        // Clears the panel and re-adds each editor's Root, so the on-screen order always follows
        // _targets.
        TargetPanel.Children.Clear();
        foreach (var target in _targets)
            TargetPanel.Children.Add(target.Root);
    }

    private void OnAddTarget(object sender, RoutedEventArgs e)
    {
        // Appends a blank target card and redraws the panel.
        _targets.Add(CreateTargetEditor(null));
        RebuildTargets();
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        // Checks run in a fixed order: timetable, source date, source periods, then each target.
        // Only the first failure's message is shown.
        if (_slots.Count == 0)
        {
            Fail(args, "请先到「时间表」添加节次。");
            return;
        }
        if (SourceDatePicker.Date is not { } sourcePicked)
        {
            Fail(args, "请选择原上课日期。");
            return;
        }
        // Only the calendar date is kept. ToOffset stores dates at midnight with a zero offset, so
        // DateTime gives back the same day.
        var sourceDate = DateOnly.FromDateTime(sourcePicked.DateTime);
        // Filtering _slotNames keeps the timetable order instead of click order. With periods A,
        // B, C, clicking C then A yields [A, C].
        var sourceSlots = _slotNames.Where(_sourceSlots.Contains).ToList();
        if (sourceSlots.Count == 0)
        {
            Fail(args, "请至少勾选一个原节次。");
            return;
        }

        var targets = new List<SwapTarget>();
        foreach (var editor in _targets)
        {
            if (editor.Date.Date is not { } picked)
            {
                Fail(args, "每个去处都要选择日期。");
                return;
            }
            // Uses the same ordering as the source periods, so the SequenceEqual comparison below
            // is not affected by click order.
            var slots = _slotNames.Where(editor.Slots.Contains).ToList();
            if (slots.Count == 0)
            {
                Fail(args, "每个去处都要至少勾选一个节次。");
                return;
            }
            targets.Add(new SwapTarget
            {
                Date = DateOnly.FromDateTime(picked.DateTime).ToString("yyyy-MM-dd"),
                Slots = slots,
                Room = editor.Room.Text.Trim(),
            });
        }
        if (targets.Count == 0)
        {
            Fail(args, "请至少添加一个去处。");
            return;
        }

        // 去掉重复的去处;若只剩一个且与源完全相同,则无需调课
        var distinctTargets = new List<SwapTarget>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            // The key joins date, ordered periods and room, for example "D>A、B@R". A later target
            // with the same key is dropped, and the first one is kept.
            var key = $"{target.Date}>{string.Join("、", target.Slots)}@{target.Room}";
            if (seenKeys.Add(key))
                distinctTargets.Add(target);
        }
        // Rejects the swap only when the single remaining target has the same date, the same
        // ordered periods and no room. The same slot with a new room is still accepted.
        if (distinctTargets.Count == 1
            && distinctTargets[0].Date == sourceDate.ToString("yyyy-MM-dd")
            && distinctTargets[0].Slots.SequenceEqual(sourceSlots)
            && string.IsNullOrWhiteSpace(distinctTargets[0].Room))
        {
            Fail(args, "源与目标完全相同，无需调课。");
            return;
        }

        Result = new SwapItem
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            Name = NameBox.Text.Trim(),
            SourceDate = sourceDate.ToString("yyyy-MM-dd"),
            SourceSlots = sourceSlots,
            Targets = distinctTargets,
        };
    }

    private void Fail(ContentDialogButtonClickEventArgs args, string message)
    {
        // Cancelling the click keeps the dialog open so the user can correct the input, and the
        // message stays visible until the next attempt.
        args.Cancel = true;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private static DateTimeOffset ToOffset(DateOnly date) =>
        new(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

    /// <summary>一个去处的可变输入:日期、节次多选 chip、教室。</summary>
    private sealed class TargetEditor
    {
        /// <summary>
        /// Each field is assigned in CreateTargetEditor right after the object is created. The
        /// null! initializers only silence nullable warnings.
        /// </summary>
        public CalendarDatePicker Date = null!;
        /// <summary>
        /// This set is shared with the card's chip handlers, and it holds that target's selected
        /// periods.
        /// </summary>
        public HashSet<string> Slots = new(StringComparer.Ordinal);
        public TextBox Room = null!;
        public Border Root = null!;
    }

    /// <summary>
    /// The colour properties are read when each element is built. A brush created earlier keeps the
    /// colour from the theme that was active at that time.
    /// </summary>
    private bool IsDark => ActualTheme == ElementTheme.Dark;

    private Color TintColor => IsDark
        ? Color.FromArgb(255, 38, 44, 51)
        : Color.FromArgb(255, 245, 247, 250);

    private Color MutedColor => IsDark
        ? Color.FromArgb(255, 155, 164, 173)
        : Color.FromArgb(255, 136, 136, 136);

    private Color DangerColor => IsDark
        ? Color.FromArgb(255, 255, 107, 107)
        : Color.FromArgb(255, 217, 58, 58);
}
