/*
 * These tests check the USCB backup codec. UscbCodec.Export turns AppData, optional earlier raw
 * JSON, writer metadata and optional avatar bytes into JSON text plus flags. UscbCodec.Decode
 * turns that text back into Data, RawJson, Info, Warnings and AvatarBytes, or throws
 * UscbException. Feeding a decode's RawJson into the next Export is how members from other
 * platforms are kept.
 */
using System.Text.Json.Nodes;
using UniversitySchedule.Core;

namespace UniversitySchedule.Core.Tests;

public class UscbTests
{
    /// <summary>
    /// AppVersion and DeviceName are read back from Info in the first test, while Platform comes
    /// out as "windows" without being set here.
    /// </summary>
    static readonly UscbWriter Writer = new() { AppVersion = "4.1.0", DeviceId = "dev-1", DeviceName = "宿舍电脑" };

    /// <summary>
    /// The expected counts of 5 courses, 2 exams and 6 slots come from Defaults and SeedDemo. The
    /// one holiday and one swap added here bring those to 1 each.
    /// </summary>
    static AppData Sample()
    {
        var data = Defaults.Create();
        Defaults.SeedDemo(data);
        data.Holidays.Add(new HolidayItem { Name = "元旦", OffStart = "2027-01-01", OffEnd = "2027-01-03" });
        data.Swaps.Add(new SwapItem { Name = "调课", SourceDate = "2026-09-14", SourceSlots = { "第1-2节" } });
        data.Jw.User = "2023001";
        data.Jw.Password = "加密后的密码";
        data.Reminder.Mode = "focus";
        data.Settings.NickName = "小明";
        return data;
    }

    [Fact]
    public void ExportThenDecodeGivesBackTheTimetableSettingsAndAvatar()
    {
        var data = Sample();
        var avatar = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

        // With null raw JSON there are no earlier members to carry over.
        var export = UscbCodec.Export(data, null, Writer, avatar);
        var back = UscbCodec.Decode(export.Json);

        Assert.True(export.ContainsStudentId);
        Assert.True(export.ContainsNickName);
        // The encrypted password never reaches the file. Decoding keeps the user but gives an
        // empty password.
        Assert.DoesNotContain("加密后的密码", export.Json);
        Assert.Equal(data.Courses.Select(c => (c.Id, c.Name, c.Day, c.Slot)), back.Data.Courses.Select(c => (c.Id, c.Name, c.Day, c.Slot)));
        Assert.Equal(data.Slots.Select(s => s.Name), back.Data.Slots.Select(s => s.Name));
        Assert.Equal("2027-01-03", Assert.Single(back.Data.Holidays).OffEnd);
        Assert.Equal(["第1-2节"], Assert.Single(back.Data.Swaps).SourceSlots);
        Assert.Equal(("2023001", ""), (back.Data.Jw.User, back.Data.Jw.Password));
        Assert.Equal("focus", back.Data.Reminder.Mode);
        Assert.Equal("小明", back.Data.Settings.NickName);
        Assert.Equal(avatar, back.AvatarBytes);
        Assert.Equal(export.Json, back.RawJson);
        Assert.Empty(back.Warnings);
        var info = back.Info;
        Assert.Equal(("windows", "4.1.0", "宿舍电脑", "default"), (info.Platform, info.AppVersion, info.DeviceName, info.ProfileId));
        Assert.Equal((5, 2, 6, 1, 1), (info.CourseCount, info.ExamCount, info.SlotCount, info.HolidayCount, info.SwapCount));
        Assert.True(info.ContainsStudentId);
        Assert.True(info.ExportedAtMs > 0);
    }

    [Fact]
    public void MembersWrittenByAnotherPlatformSurviveExport()
    {
        // This simulates a file from another platform by adding an unknown top-level member, an
        // unknown setting and an unknown course field.
        var android = JsonNode.Parse(UscbCodec.Export(Sample(), null, Writer, null).Json)!.AsObject();
        android["meta"]!["platform"] = "android";
        android["widgets"] = new JsonArray("today");
        android["settings"]!["vibrate"] = true;
        android["timetable"]!["courses"]![0]!["androidColorIndex"] = 3;
        var imported = UscbCodec.Decode(android.ToJsonString());

        imported.Data.Courses[0].Name = "高等数学 B";
        // Export takes edited values from Data and unknown members from RawJson, but rewrites
        // meta.platform to its own.
        var again = JsonNode.Parse(UscbCodec.Export(imported.Data, imported.RawJson, Writer, null).Json)!;

        // Only the unknown top-level member produces a warning, and Single asserts there is
        // exactly one.
        Assert.Contains("widgets", imported.Warnings.Single());
        Assert.Equal("today", (string)again["widgets"]![0]!);
        Assert.True((bool)again["settings"]!["vibrate"]!);
        Assert.Equal(3, (int)again["timetable"]!["courses"]![0]!["androidColorIndex"]!);
        Assert.Equal("高等数学 B", (string)again["timetable"]!["courses"]![0]!["name"]!);
        Assert.Equal("windows", (string)again["meta"]!["platform"]!);
    }

    [Theory]
    [InlineData("""{ "courses": [] }""")]
    [InlineData("""{ "format": "USCB", "version": 1 }""")]
    [InlineData("{ 坏掉的")]
    public void NotABackupIsRefused(string json) =>
        Assert.Throws<UscbException>(() => UscbCodec.Decode(json));

    [Fact]
    public void AvatarThatWouldPassEightMegabytesIsSkipped()
    {
        // An avatar of MaxBytes would push the file over the limit, so it is dropped while the
        // courses are still exported.
        var export = UscbCodec.Export(Sample(), null, Writer, new byte[UscbCodec.MaxBytes]);
        var back = UscbCodec.Decode(export.Json);

        Assert.True(export.AssetsSkipped);
        Assert.Null(back.AvatarBytes);
        Assert.Equal(5, back.Info.CourseCount);
    }
}
