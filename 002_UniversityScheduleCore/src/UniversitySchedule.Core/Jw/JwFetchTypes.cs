/*
 * Result records pairing parsed courses or exams with warnings and raw text.
 */
namespace UniversitySchedule.Core;

public sealed record JwFetchResult(List<Course> Courses, List<string> Warnings, string Raw);
public sealed record JwExamResult(List<ExamItem> Exams, List<string> Warnings, string Raw);
