// 替身（stand-in）的启动入口：在本机起一个学校教务（JW）服务器的替身，让应用的教务导入页可以对着它试。
// 课程和考试取自应用导出的 Markdown 课表（MarkdownCodec.Import）。
//   dotnet run --project stubs/JwStub -- <课表.md> <学号> <密码> [端口]
using System.Text.RegularExpressions;
using UniversitySchedule.Core;
using UniversitySchedule.Stubs;

if (args.Length < 3)
{
    Console.Error.WriteLine("用法：dotnet run --project stubs/JwStub -- <应用导出的课表.md> <学号> <密码> [端口，默认 8765]");
    return 2;
}

var parsed = MarkdownCodec.Import(File.ReadAllText(args[0]));
foreach (var error in parsed.Errors) Console.Error.WriteLine(error);

// 每门课一个上课时间：周次、星期、教室，节次取节次名里的第一个和最后一个节号（「第1-2节、第3-4节」→ 1-4）。
var courses = parsed.Data.Courses.Select(c =>
{
    var periods = Regex.Matches(c.Slot, @"\d+").Select(m => int.Parse(m.Value)).ToList();
    return new StubCourse(c.Name, c.Teacher, c.Credit, c.Type, c.Exam,
        new StubSession(c.WeekStart, c.WeekEnd, c.Day, periods.FirstOrDefault(), periods.LastOrDefault(), c.Room));
});

using var server = new JwStubServer(args.Length > 3 ? int.Parse(args[3]) : 8765, args[1], args[2], courses, parsed.Data.Exams);
Console.WriteLine($"教务替身已启动：{server.BaseUrl}（{parsed.Data.Courses.Count} 门课，{parsed.Data.Exams.Count} 场考试）");
Console.WriteLine("按 Enter 或 Ctrl+C 结束。");
if (Console.ReadLine() is null) Thread.Sleep(Timeout.Infinite); // 没有输入（在后台运行）时一直开着
return 0;
