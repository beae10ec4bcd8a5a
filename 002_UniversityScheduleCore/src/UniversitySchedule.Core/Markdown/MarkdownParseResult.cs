/*
 * Holds one Markdown import's output: a fresh AppData, its error list, and an exams-section flag.
 */
using System.Collections.Generic;

namespace UniversitySchedule.Core;

public sealed class MarkdownParseResult
{
    public AppData Data { get; } = new();
    public List<string> Errors { get; } = new();
    public int CourseCount => Data.Courses.Count;

    public bool HasExamsSection { get; set; }
}
