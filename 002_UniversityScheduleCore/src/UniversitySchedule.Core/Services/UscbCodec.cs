using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UniversitySchedule.Core;

/// <summary>
/// USCB 备份文档（跨平台：android / windows / wechat）的读写。UTF-8 JSON，成员名 camelCase：
/// <code>
/// { "format": "USCB", "version": 1,
///   "meta": { "platform", "appVersion", "deviceId", "deviceName", "exportedAt", "exportedAtMs", "profileId" },
///   "timetable": { "config", "slots", "courses", "exams", "holidays", "swaps" },
///   "jw": { 教务设置，不含密码 }, "reminder": { 提醒设置 }, "settings": { 应用设置 },
///   "assets": { "avatar": "头像 PNG 的 base64" } }
/// </code>
/// 导出时写在上次导入的原文上：别的平台写的、本平台不认识的成员（含同 id 条目里的）原样保留。
/// 整个文档超过 8MB 时不带头像。
/// </summary>
public static class UscbCodec
{
    public const string Format = "USCB";
    public const int Version = 1;
    public const string Platform = "windows";
    /// <summary>
    /// The limit is 8,388,608 bytes, counted as UTF-8 bytes of the whole document with the base64
    /// avatar included. Base64 makes the avatar about 4/3 its raw size.
    /// </summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>
    /// This list only decides which top-level members produce a warning on import. Unknown members
    /// are still kept through RawJson and the merge in Export.
    /// </summary>
    private static readonly string[] KnownMembers = ["format", "version", "meta", "timetable", "jw", "reminder", "settings", "assets"];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// rawJson is the text from the last import (UscbImportResult.RawJson). Current data overrides
    /// it, and members present only in rawJson survive.
    /// </summary>
    public static UscbExportResult Export(AppData data, string? rawJson, UscbWriter writer, byte[]? avatar)
    {
        var now = DateTimeOffset.Now;
        var doc = new JsonObject
        {
            ["format"] = Format,
            ["version"] = Version,
            ["meta"] = new JsonObject
            {
                ["platform"] = Platform,
                ["appVersion"] = writer.AppVersion,
                ["deviceId"] = writer.DeviceId,
                ["deviceName"] = writer.DeviceName ?? Environment.MachineName,
                ["exportedAt"] = now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                ["exportedAtMs"] = now.ToUnixTimeMilliseconds(),
                ["profileId"] = "default",
            },
            ["timetable"] = new JsonObject
            {
                ["config"] = JsonSerializer.SerializeToNode(data.Config, Json),
                ["slots"] = JsonSerializer.SerializeToNode(data.Slots, Json),
                ["courses"] = JsonSerializer.SerializeToNode(data.Courses, Json),
                ["exams"] = JsonSerializer.SerializeToNode(data.Exams, Json),
                ["holidays"] = JsonSerializer.SerializeToNode(data.Holidays, Json),
                ["swaps"] = JsonSerializer.SerializeToNode(data.Swaps, Json),
            },
            ["jw"] = JsonSerializer.SerializeToNode(data.Jw, Json),
            ["reminder"] = JsonSerializer.SerializeToNode(data.Reminder, Json),
            ["settings"] = JsonSerializer.SerializeToNode(data.Settings, Json),
        };
        // A rawJson that is blank, not valid JSON, or not a USCB object is ignored, and the
        // freshly built document is written alone.
        if (ParseUscb(rawJson) is { } raw) doc = (JsonObject)Merge(raw, doc)!;
        (doc["jw"] as JsonObject)?.Remove("password");

        // Other entries under assets from the earlier text are kept. The avatar is always replaced
        // by the current one, or removed when there is none.
        var assets = doc["assets"] as JsonObject ?? new JsonObject();
        doc["assets"] = assets;
        assets.Remove("avatar");
        var hasAvatar = avatar is { Length: > 0 };
        if (hasAvatar) assets["avatar"] = Convert.ToBase64String(avatar!);
        var json = doc.ToJsonString(Json);
        // When the document is too big, only the avatar is dropped and the document is serialized
        // again.
        var skipped = hasAvatar && Encoding.UTF8.GetByteCount(json) > MaxBytes;
        if (skipped)
        {
            assets.Remove("avatar");
            json = doc.ToJsonString(Json);
        }

        return new UscbExportResult
        {
            Json = json,
            ContainsStudentId = !string.IsNullOrWhiteSpace(data.Jw.User),
            ContainsNickName = !string.IsNullOrWhiteSpace(data.Settings.NickName) && data.Settings.NickName != new AppSettings().NickName,
            AssetsSkipped = skipped,
        };
    }

    public static UscbImportResult Decode(string json)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { throw new UscbException("文件不是有效的 JSON，可能已损坏"); }
        // The format check ignores case, so "uscb" is accepted too.
        if (node is not JsonObject root || !string.Equals(Text(root, "format"), Format, StringComparison.OrdinalIgnoreCase))
            throw new UscbException("这不是大学课程表的 USCB 配置文件");
        if (root["timetable"] is not JsonObject tt)
            throw new UscbException("配置文件里没有课表数据");

        var warnings = new List<string>();
        // A missing or non-integer version is treated as the current version. A newer version only
        // adds a warning; it is not rejected.
        var version = root["version"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : Version;
        if (version > Version) warnings.Add($"备份来自更新版本的格式（v{version}），部分内容可能无法识别");

        var data = new AppData();
        // Missing timetable sections become empty, but one malformed section fails the whole
        // import. This differs from jw, reminder and settings below, which fall back to defaults
        // with a warning.
        try
        {
            data.Config = Read<ScheduleConfig>(tt["config"]) ?? new();
            data.Slots = Read<List<SlotItem>>(tt["slots"]) ?? [];
            data.Courses = Read<List<Course>>(tt["courses"]) ?? [];
            data.Exams = Read<List<ExamItem>>(tt["exams"]) ?? [];
            data.Holidays = Read<List<HolidayItem>>(tt["holidays"]) ?? [];
            data.Swaps = Read<List<SwapItem>>(tt["swaps"]) ?? [];
        }
        catch (JsonException ex) { throw new UscbException("课表数据格式不正确：" + ex.Message); }
        data.Jw = ReadOr(root["jw"], "教务设置", warnings, new JwSettings());
        // A password in the file is always discarded on import.
        data.Jw.Password = "";
        data.Reminder = ReadOr(root["reminder"], "提醒设置", warnings, new ReminderSettings());
        data.Settings = ReadOr(root["settings"], "应用设置", warnings, new AppSettings());
        data.Normalize();

        byte[]? avatar = null;
        // A bad base64 avatar only adds a warning, and AvatarBytes stays null.
        if (Text(root["assets"] as JsonObject, "avatar") is { Length: > 0 } b64)
        {
            try { avatar = Convert.FromBase64String(b64); }
            catch (FormatException) { warnings.Add("头像数据无法读取，已跳过"); }
        }
        foreach (var key in root.Select(kv => kv.Key).Where(k => !KnownMembers.Contains(k)))
            warnings.Add($"不认识的内容「{key}」，已原样保留，下次导出会带上");

        var meta = root["meta"] as JsonObject;
        return new UscbImportResult
        {
            Data = data,
            AvatarBytes = avatar,
            RawJson = json,
            Warnings = warnings,
            Info = new UscbBackupInfo
            {
                Platform = Text(meta, "platform") ?? "",
                AppVersion = Text(meta, "appVersion") ?? "",
                DeviceName = Text(meta, "deviceName") ?? "",
                ExportedAt = Text(meta, "exportedAt") ?? "",
                ExportedAtMs = meta?["exportedAtMs"] is JsonValue ms && ms.TryGetValue<long>(out var t) ? t : 0,
                ProfileId = Text(meta, "profileId") is { Length: > 0 } p ? p : "default",
                ContainsStudentId = !string.IsNullOrWhiteSpace(data.Jw.User),
                CourseCount = data.Courses.Count,
                ExamCount = data.Exams.Count,
                SlotCount = data.Slots.Count,
                HolidayCount = data.Holidays.Count,
                SwapCount = data.Swaps.Count,
            },
        };
    }

    private static JsonObject? ParseUscb(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) is JsonObject o && string.Equals(Text(o, "format"), Format, StringComparison.OrdinalIgnoreCase) ? o : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// This returns null when obj is null, the key is missing, or the value is not a JSON string;
    /// for example, a numeric 1 gives null.
    /// </summary>
    private static string? Text(JsonObject? obj, string key) =>
        obj?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A member that is missing or JSON null gives default(T), which is null for the classes read
    /// here.
    /// </summary>
    private static T? Read<T>(JsonNode? node) => node is null ? default : node.Deserialize<T>(Json);

    private static T ReadOr<T>(JsonNode? node, string what, List<string> warnings, T fallback) where T : class
    {
        // Only JsonException is turned into a warning. A missing or null node returns the fallback
        // silently.
        try { return Read<T>(node) ?? fallback; }
        catch (JsonException)
        {
            warnings.Add($"{what}无法识别，已使用默认值");
            return fallback;
        }
    }

    /// <summary>把 now 写在 old 上：对象逐成员合并，带 id 的对象数组按 id 合并，其余取 now。</summary>
    private static JsonNode? Merge(JsonNode? old, JsonNode? now)
    {
        // For example, old [{"id":"a","x":1,"c":2}] merged with new [{"id":"a","x":3}] gives
        // [{"id":"a","x":3,"c":2}]. Old items whose id is absent from the new array are dropped.
        if (old is JsonObject o && now is JsonObject n)
        {
            // The clone is needed because a JsonNode can belong to only one parent, and the result
            // is attached to a new tree. It also leaves the parsed old text untouched.
            var result = (JsonObject)o.DeepClone();
            // A member set to null in now replaces the old value with null.
            foreach (var (key, value) in n) result[key] = Merge(result[key], value);
            return result;
        }
        if (old is JsonArray oa && now is JsonArray na)
        {
            var byId = new Dictionary<string, JsonNode>();
            // Only string ids are matched, so numeric ids are never merged. For a duplicate id,
            // the first old item wins.
            foreach (var item in oa.OfType<JsonObject>())
                if (Text(item, "id") is { } id) byId.TryAdd(id, item);
            return new JsonArray(na.Select(item =>
                Merge(item is JsonObject io && Text(io, "id") is { } id && byId.TryGetValue(id, out var prev) ? prev : null, item)).ToArray());
        }
        // Scalars, and pairs of different kinds, take the new value. It is cloned so it can be
        // attached to the result.
        return now?.DeepClone();
    }
}
