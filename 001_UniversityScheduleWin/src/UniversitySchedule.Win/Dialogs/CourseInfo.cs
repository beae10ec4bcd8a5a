namespace UniversitySchedule.Win.Dialogs;

/// <summary>
/// 一门课的可编辑字段，收拢成一个值。
/// </summary>
public sealed record CourseInfo(
    string Name,
    string Teacher,
    double Credit,
    string Type,      // 必修 / 限选 / 任选
    string Exam,
    string ExamType,  // 卷面类型（可自由填写）
    string Unit,
    string Color);    // 课程底色
