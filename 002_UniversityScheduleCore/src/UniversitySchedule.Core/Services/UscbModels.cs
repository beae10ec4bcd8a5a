/*
 * Plain data holders for Uscb backups: the writer's identity, the export output with flags for
 * personal fields, metadata about a backup, and an import result that bundles the restored data,
 * avatar bytes, raw JSON, metadata and warnings.
 */
using System;
using System.Collections.Generic;

namespace UniversitySchedule.Core;

/// <summary>
/// Carries only a message and has no inner exception.
/// </summary>
public sealed class UscbException(string message) : Exception(message);
public sealed class UscbWriter
{
    public string AppVersion { get; init; } = "4.0.0";
    public string DeviceId { get; init; } = "";
    public string? DeviceName { get; init; }
}
public sealed class UscbExportResult
{
    public string Json { get; init; } = "";
    public bool ContainsStudentId { get; init; }
    public bool ContainsNickName { get; init; }
    public bool AssetsSkipped { get; init; }
}
public sealed class UscbBackupInfo
{
    public string Platform { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public long ExportedAtMs { get; init; }
    public string ExportedAt { get; init; } = "";
    public bool ContainsStudentId { get; init; }
    public int CourseCount { get; init; }
    public int ExamCount { get; init; }
    public int SlotCount { get; init; }
    public int HolidayCount { get; init; }
    public int SwapCount { get; init; }
    /// <summary>
    /// The profile id is "default" unless one is set at init.
    /// </summary>
    public string ProfileId { get; init; } = "default";
    /// <summary>
    /// Known platform codes map to display labels. Any other non-empty value is shown as it stands,
    /// and an empty one shows "未知来源".
    /// </summary>
    public string PlatformText => Platform switch
    {
        "android" => "安卓",
        "windows" => "Windows",
        "wechat" => "微信小程序",
        _ => string.IsNullOrEmpty(Platform) ? "未知来源" : Platform
    };
}
public sealed class UscbImportResult
{
    public AppData Data { get; init; } = new();
    public byte[]? AvatarBytes { get; init; }
    public string RawJson { get; init; } = "";
    public UscbBackupInfo Info { get; init; } = new();
    /// <summary>
    /// Unlike the other members, this list has a public setter, so it can be replaced after
    /// construction.
    /// </summary>
    public List<string> Warnings { get; set; } = [];
}
