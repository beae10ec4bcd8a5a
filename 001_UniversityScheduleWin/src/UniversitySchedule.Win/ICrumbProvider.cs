using System.Collections.Generic;

namespace UniversitySchedule.Win;

/// <summary>Supplies the breadcrumb trail for the current page.</summary>
public interface ICrumbProvider
{
    IReadOnlyList<string> Crumbs();
}
