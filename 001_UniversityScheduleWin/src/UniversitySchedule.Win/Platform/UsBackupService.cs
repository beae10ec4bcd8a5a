/*
 * Exports the current schedule data and settings as a USCB JSON file and imports one back, using
 * Windows file pickers and ContentDialog prompts. Export reads the avatar bytes and the raw JSON
 * kept from the last import, passes them to UscbCodec.Export with this machine's app version and
 * device id, and writes the result. Import decodes the chosen file and shows a summary of its
 * contents. Apply runs only after the user presses the primary button; it snapshots the data file,
 * the raw-import file and the avatar before replacing the store, and writes them back if any step
 * throws. The version and device id are computed once per process, on first use of the class.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UniversitySchedule.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace UniversitySchedule.Win.Platform;

/// <summary>
/// USCB 配置文件导出与导入。
///
/// USCB 是跨平台的标准数据交换格式：
///   — 导出：弹出保存对话框，把当前课表与设置写为 .uscb.json
///   — 导入：弹出打开对话框，先解析并预览，确认后才替换本机数据
///   — 导入时保留本机密码并重置同步状态；失败时回滚课表、原始快照与头像。
/// </summary>
public static class UsBackupService
{
    /// <summary>
    /// Holds the raw JSON of the most recent import; Export passes it back to the codec, and Apply
    /// rewrites it or restores it.
    /// </summary>
    private static string RawPath =>
        Path.Combine(DataPaths.Root, "last-import.uscb.json");

    /// <summary>
    /// A GUID persisted here keeps meta.deviceId the same across runs; see LoadOrCreateDeviceId.
    /// </summary>
    private static string DeviceIdPath =>
        Path.Combine(DataPaths.Root, "device-id.txt");

    /// <summary>应用版本，写入 USCB 的 meta.appVersion。</summary>
    private static readonly string AppVersionValue = ResolveAppVersion();

    /// <summary>本机随机码，写入 USCB 的 meta.deviceId。</summary>
    private static readonly string DeviceIdValue = LoadOrCreateDeviceId();

    /// <summary>
    /// 导出当前配置。用户取消时返回 (false, "")。
    /// </summary>
    public static async Task<(bool ok, string message)> ExportAsync(
        Window owner, XamlRoot? xamlRoot, ElementTheme theme)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = "大学课程表-备份.uscb.json"
        };
        picker.FileTypeChoices.Add("USCB 配置文件", new List<string> { ".json" });
        // Desktop WinUI apps must bind a picker to a window handle before showing it, otherwise
        // the pick call fails.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));

        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled; the empty message tells the caller there is
        // nothing to report.
        if (file is null) return (false, "");

        // 优先附带头像，体积上限由 UscbCodec 管理
        byte[]? avatar = null;
        try
        {
            if (File.Exists(DataPaths.AvatarFile))
                avatar = File.ReadAllBytes(DataPaths.AvatarFile);
        }
        catch { /* 头像读取失败不影响主体数据 */ }

        var data = AppState.Data;
        // This is null when nothing has been imported yet or the file can't be read, and the codec
        // then works from the structured data alone.
        var rawJson = LoadRaw();
        var result = UscbCodec.Export(data, rawJson, new UscbWriter
        {
            AppVersion = AppVersionValue,
            DeviceId = DeviceIdValue
        }, avatar);

        // Files picked from some virtual locations have an empty Path, so those are written
        // through the StorageFile API instead of System.IO.
        if (!string.IsNullOrEmpty(file.Path))
        {
            // UTF8Encoding(false) writes the text without a byte-order mark.
            File.WriteAllText(file.Path, result.Json,
                new System.Text.UTF8Encoding(false));
        }
        else
        {
            await Windows.Storage.FileIO.WriteTextAsync(file, result.Json);
        }

        var suffix = "备份含学号与完整课表，请勿上传到公开位置。";
        // The codec reports when binary assets such as the avatar were left out because of the
        // size limit.
        if (result.AssetsSkipped)
            suffix += "\n文件超过 8MB，已跳过头像等二进制资源。";

        // When there is no file-system path to show, the display name is used instead.
        var location = string.IsNullOrEmpty(file.Path) ? file.Name : file.Path;

        await ShowDialogAsync(xamlRoot, theme,
            "已导出配置文件",
            $"已保存到 {location}\n\n{suffix}",
            "知道了", null);

        return (true, "已导出到 " + location);
    }

    /// <summary>
    /// 导入配置文件。用户取消时返回 (false, "")。
    /// </summary>
    public static async Task<(bool ok, string message)> ImportAsync(
        Window owner, XamlRoot? xamlRoot, ElementTheme theme)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeFilter.Add(".json");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));

        var file = await picker.PickSingleFileAsync();
        if (file is null) return (false, "");

        try
        {
            // Apply rethrows after rolling back, so the catch below also covers a failed apply,
            // not only read and decode errors.
            var json = await Windows.Storage.FileIO.ReadTextAsync(file);
            UscbImportResult parsed = UscbCodec.Decode(json);
            UscbBackupInfo info = parsed.Info;

            // 导入是破坏性操作 —— 清楚展示将要被替换的内容，必须用户确认
            var lines = new List<string>();

            // Example: PlatformText "Windows", AppVersion "4.0.0" and DeviceName "PC" give
            // "来源：Windows · 4.0.0（PC）"; a blank version or name is left out.
            string origin = "来源：" + info.PlatformText;
            if (!string.IsNullOrWhiteSpace(info.AppVersion)) origin += " · " + info.AppVersion;
            if (!string.IsNullOrWhiteSpace(info.DeviceName)) origin += "（" + info.DeviceName + "）";
            lines.Add(origin);
            lines.Add("导出时间：" + FormatTime(info));
            lines.Add($"内容：{info.CourseCount} 门课程 · {info.ExamCount} 场考试 · {info.SlotCount} 个节次 · {info.HolidayCount} 条节假日 · {info.SwapCount} 条调课");

            if (info.ContainsStudentId)
                lines.Add("此备份含学号，请勿上传到公开位置。");

            foreach (var warn in parsed.Warnings)
                lines.Add("注意：" + warn);

            // The blank entry puts an empty line between the summary and the final warning.
            lines.Add("");
            lines.Add("导入会替换本机全部课表与设置，此操作不可撤销。");

            // Close ("取消") is the default button, so Enter or Esc cancels; only the primary "导入"
            // button returns true.
            var confirm = await ShowDialogAsync(xamlRoot, theme,
                "导入配置文件",
                string.Join("\n", lines), "取消", "导入");
            if (!confirm) return (false, "");

            Apply(parsed);

            return (true, $"已从 {info.PlatformText} 备份恢复 {info.CourseCount} 门课程。");
        }
        catch (Exception ex)
        {
            await ShowDialogAsync(xamlRoot, theme, "导入失败",
                $"{ex.Message}\n\n本机数据未被修改。",
                "知道了", null);
            return (false, "");
        }
    }

    /// <summary>
    /// 把解析好的 USCB 文档应用到本地：保留本机密码、重置同步状态。
    /// 任一步失败时尽力恢复原数据文件、原始快照与头像，然后重新抛出异常。
    /// </summary>
    public static void Apply(UscbImportResult parsed)
    {
        // Snapshots are taken before anything changes. For the raw file and the avatar, null makes
        // the rollback delete whatever the import wrote; for the data file, null means nothing is
        // rewritten after the store is saved back.
        string dataFile = DataPaths.DataFile;
        string? dataSnapshot = File.Exists(dataFile)
            ? File.ReadAllText(dataFile, System.Text.Encoding.UTF8)
            : null;
        string? rawSnapshot = File.Exists(RawPath)
            ? File.ReadAllText(RawPath, System.Text.Encoding.UTF8)
            : null;
        byte[]? avatarSnapshot = null;
        // If the read fails, the snapshot stays null, which RestoreAvatar treats as "no avatar".
        try
        {
            if (File.Exists(DataPaths.AvatarFile))
                avatarSnapshot = File.ReadAllBytes(DataPaths.AvatarFile);
        }
        catch { }

        // The current in-memory data serves two purposes: its password is copied into the imported
        // data, and it is put back on failure.
        AppData previous = App.Store.Data;
        try
        {
            AppData data = parsed.Data;
            // The imported object gets this machine's password, overwriting whatever the file
            // held.
            data.Jw.Password = previous.Jw.Password;
            data.Settings.OnboardingDone = true; // 导入视作完成首次配置，避免被引导层覆盖
            data.Reminder.LastBriefMark = ""; // 换数据后重新评估课前提醒
            // Sync state is cleared (inactive, last sync time 0, no error), so the imported
            // schedule is not treated as already synced.
            data.Jw.Active = false;
            data.Jw.LastSyncMs = 0L;
            data.Jw.LastError = "";
            // The store is replaced first, then the raw file and the avatar are written, and then
            // AppState.Save persists everything; an exception at any of these steps reaches the
            // catch.
            App.Store.Replace(data);
            WriteRaw(parsed.RawJson);
            // A backup without avatar bytes leaves the existing avatar file in place.
            if (parsed.AvatarBytes is not null)
            {
                Directory.CreateDirectory(DataPaths.Root);
                File.WriteAllBytes(DataPaths.AvatarFile, parsed.AvatarBytes);
            }
            AppState.Save();
        }
        catch
        {
            try
            {
                // Rollback order matters: the store is put back and saved, which writes the data
                // file from memory, and the text snapshot is written last so the file ends with
                // its exact previous contents.
                App.Store.Replace(previous);
                RestoreRaw(rawSnapshot);
                RestoreAvatar(avatarSnapshot);
                AppState.Save();
                if (dataSnapshot is not null)
                    File.WriteAllText(dataFile, dataSnapshot, new System.Text.UTF8Encoding(false));
            }
            catch { }
            throw;
        }
    }

    /// <summary>读取上次导入保存的原始 JSON；不存在或读取失败时返回 null。</summary>
    private static string? LoadRaw()
    {
        try
        {
            return File.Exists(RawPath)
                ? File.ReadAllText(RawPath, System.Text.Encoding.UTF8)
                : null;
        }
        catch { return null; } // 损坏时退化为仅结构化字段，亦可工作
    }

    /// <summary>保存本次导入的原始 JSON。</summary>
    private static void WriteRaw(string json)
    {
        Directory.CreateDirectory(DataPaths.Root);
        File.WriteAllText(RawPath, json, new System.Text.UTF8Encoding(false));
    }

    private static void RestoreRaw(string? snapshot)
    {
        // A null snapshot means there was no raw file before, so any file the import created is
        // removed.
        if (snapshot is null)
        {
            if (File.Exists(RawPath)) File.Delete(RawPath);
        }
        else
        {
            File.WriteAllText(RawPath, snapshot, new System.Text.UTF8Encoding(false));
        }
    }

    private static void RestoreAvatar(byte[]? snapshot)
    {
        string path = DataPaths.AvatarFile;
        // This follows the same rule as RestoreRaw: with no earlier avatar, any avatar the import
        // wrote is deleted.
        if (snapshot is null)
        {
            if (File.Exists(path)) File.Delete(path);
        }
        else
        {
            Directory.CreateDirectory(DataPaths.Root);
            File.WriteAllBytes(path, snapshot);
        }
    }

    // ===================================================================
    // 设备识别
    // ===================================================================

    /// <summary>
    /// 应用版本：取自程序集版本，格式为 "Major.Minor.PATCH"。
    /// </summary>
    private static string ResolveAppVersion()
    {
        // GetEntryAssembly can return null, and Version.Build is -1 when only two parts are set,
        // so Math.Max turns 1.2 into "1.2.0".
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version is null
            ? "4.0.0"
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// 本机随机码。这里用一个随机 GUID 充当，
    /// 持久化在数据目录；读取失败退化为进程内一次性 GUID。
    /// </summary>
    private static string LoadOrCreateDeviceId()
    {
        // Any IO failure lands in the catch and yields a GUID that lives only for this process, so
        // the id then changes on the next run.
        try
        {
            Directory.CreateDirectory(DataPaths.Root);
            if (File.Exists(DeviceIdPath))
            {
                var text = File.ReadAllText(DeviceIdPath, System.Text.Encoding.UTF8).Trim();
                // A file whose trimmed text is not a valid GUID is replaced by a new id below.
                if (Guid.TryParse(text, out var g)) return text;
            }
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(DeviceIdPath, id, new System.Text.UTF8Encoding(false));
            return id;
        }
        catch
        {
            return Guid.NewGuid().ToString();
        }
    }

    private static string FormatTime(UscbBackupInfo info)
    {
        // An ExportedAtMs of 0 or less uses the text form; millisecond values outside
        // DateTimeOffset's range throw and fall through to it too. Example: 0 gives ExportedAt, or
        // "未知" if that is blank.
        if (info.ExportedAtMs > 0)
        {
            try
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds(info.ExportedAtMs)
                                      .ToLocalTime();
                return t.ToString("yyyy-MM-dd HH:mm");
            }
            catch { }
        }
        return string.IsNullOrWhiteSpace(info.ExportedAt) ? "未知" : info.ExportedAt!;
    }

    /// <summary>
    /// Returns true only when the primary button is pressed; with primaryText null the dialog has
    /// only a close button, so the result is always false.
    /// </summary>
    private static async Task<bool> ShowDialogAsync(
        XamlRoot? xamlRoot, ElementTheme theme,
        string title, string content, string closeText, string? primaryText)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Title = title,
            // ContentDialog.Content 是 object，显式包进正文
            Content = new TextBlock
            {
                Text = content,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            },
            CloseButtonText = closeText,
            DefaultButton = ContentDialogButton.Close
        };
        if (primaryText is not null) dialog.PrimaryButtonText = primaryText;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
