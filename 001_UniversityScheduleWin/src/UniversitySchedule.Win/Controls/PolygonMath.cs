/*
 * Computes a polygon's signed area term from its vertex list.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace UniversitySchedule.Win.Controls;

internal static class PolygonMath
{
    /// <summary>
    /// Returns the shoelace sum without halving, e.g. square (0,0),(1,0),(1,1),(0,1) gives 2; an
    /// empty list gives 0.
    /// </summary>
    public static double Area(List<Point> pts)
    {
        var s = 0.0;
        for (var i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i];
            // The modulo wraps the last vertex back to the first, closing the polygon.
            var p2 = pts[(i + 1) % pts.Count];
            s += p1.X * p2.Y - p2.X * p1.Y;
        }
        return s;
    }
}
