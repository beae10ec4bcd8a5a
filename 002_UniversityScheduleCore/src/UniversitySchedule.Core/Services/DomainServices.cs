/*
 * Maps slot labels to positions in an ordered slot list and back. ResolveIndices splits a label on
 * '、' and matches each part to a slot by exact trimmed name, or else by digit runs found inside
 * slot names. Span builds on it to return the first index and the width of the covered range, and
 * BuildSlotString does the reverse, joining names over a clamped index range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UniversitySchedule.Core;

public static partial class SlotMath
{
    public static List<int> ResolveIndices(string slot, IReadOnlyList<SlotItem> slots)
    {
        var indices = new List<int>();
        if (string.IsNullOrWhiteSpace(slot) || slots.Count == 0) return indices;
        var byName = new Dictionary<string, int>(StringComparer.Ordinal);
        // A later slot with the same trimmed name overwrites an earlier one, so exact matches go
        // to the last index.
        for (var i = 0; i < slots.Count; i++) byName[slots[i].Name.Trim()] = i;
        // Without a '、' the whole trimmed label is one part; with it, parts are trimmed and empty
        // ones dropped.
        var parts = slot.Contains('、') ? slot.Split('、', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [slot.Trim()];
        foreach (var part in parts)
        {
            if (byName.TryGetValue(part, out var exact)) indices.Add(exact);
            else
            {
                var numbers = NumberRegex().Matches(part).Select(m => m.Value).ToList();
                foreach (var n in numbers)
                {
                    // Each digit run picks only the first slot in list order whose name contains
                    // it as a substring, not an exact number match.
                    var match = slots.Select((s, i) => new { s, i }).FirstOrDefault(x => x.s.Name.Contains(n, StringComparison.Ordinal));
                    if (match?.s is not null) indices.Add(match.i);
                }
            }
        }
        // Duplicates are removed and indices sorted ascending, so Span can read the first and last
        // entries as the bounds.
        return indices.Distinct().OrderBy(x => x).ToList();
    }

    public static string BuildSlotString(int from, int to, IReadOnlyList<SlotItem> slots)
    {
        // If the list is empty, the upper bound becomes -1, below the lower bound, and Math.Clamp
        // throws. Example: with 8 slots, from=5 and to=2 gives to=5, so one name is returned.
        from = Math.Clamp(from, 0, slots.Count - 1);
        to = Math.Clamp(to, from, slots.Count - 1);
        return from == to ? slots[from].Name : string.Join("、", Enumerable.Range(from, to - from + 1).Select(i => slots[i].Name));
    }

    public static (int sourceIndex, int length) Span(string slot, IReadOnlyList<SlotItem> slots)
    {
        var indices = ResolveIndices(slot, slots);
        if (indices.Count == 0) return (-1, 0);
        var start = indices[0];
        var end = indices[^1];
        // Gaps count toward the length: indices {1, 3} give (1, 3).
        return (start, end - start + 1);
    }

    [GeneratedRegex(@"\d+")]
    private static partial Regex NumberRegex();
}
