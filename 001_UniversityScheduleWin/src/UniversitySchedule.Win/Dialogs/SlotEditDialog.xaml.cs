/*
 * Collects the name, start time and end time of one class period, either blank or prefilled from
 * an existing slot. The primary button requires a non-empty name and keeps the dialog open
 * otherwise. When the name is present it fills Result, keeping the original Id when editing. Times
 * are only tidied, not checked.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Dialogs;

/// <summary>添加/编辑一节课的起止时间。</summary>
public sealed partial class SlotEditDialog : ContentDialog
{
    private readonly SlotItem? _original;

    public SlotEditDialog(SlotItem? slot)
    {
        InitializeComponent();
        _original = slot;
        Title = slot is null ? "添加节次" : "编辑节次";
        // An empty SecondaryButtonText hides that button, so a new period gets no delete option.
        SecondaryButtonText = slot is null ? "" : "删除";

        if (slot is not null)
        {
            NameBox.Text = slot.Name;
            StartBox.Text = slot.StartTime;
            EndBox.Text = slot.EndTime;
        }

        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    /// <summary>验证通过后产出的节次。</summary>
    public SlotItem? Result { get; private set; }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            // Cancelling keeps the dialog open, and Result is not assigned on this path.
            args.Cancel = true;
            ErrorText.Text = "请填写节次名称。";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        Result = new SlotItem
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            StartTime = Normalize(StartBox.Text),
            EndTime = Normalize(EndBox.Text),
        };
    }

    /// <summary>
    /// Whitespace-only input becomes "". Otherwise the value is trimmed and each full-width colon
    /// becomes ':', so " 8：00 " yields "8:00".
    /// </summary>
    private static string Normalize(string value) =>
        string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Replace('：', ':');
}
