/*
 * Builds 24×24 PathIcon glyphs for the navigation tabs and plays one-shot frame animations on
 * them. Create draws the resting frame, which is progress 1. Play records an ActiveAnim stamped
 * with the shared Stopwatch time, draws frame 0 at once and makes sure a single
 * DispatcherQueueTimer is running. Each tick turns elapsed time into clamped progress, calls that
 * icon's draw delegate, drops finished entries and stops the timer when none remain. Calendar and
 * Document rebuild Data every frame, while Person and Menu keep their geometry and only change a
 * ScaleTransform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace UniversitySchedule.Win.Controls;

/// <summary>
/// Кастомные нав-иконки (24×24, canvas-space = viewBox 0 0 24 24), анимируемые геометрией.
/// Покадровая анимация: свой таймер DispatcherQueueTimer, тик ~60fps, прогресс считается
/// по стабильному времени — не зависит от FPS. Расписание и запись перестраивают
/// PathIcon.Data на каждом кадре, человек и меню анимируют ScaleTransform.
/// </summary>
public static class NavIcon
{
    /// <summary>
    /// Canvas size; every coordinate in the draw methods assumes this 24-unit box.
    /// </summary>
    private const double Box = 24;

    public static PathIcon Create(NavIconKind kind)
    {
        var icon = new PathIcon { Width = Box, Height = Box };
        switch (kind)
        {
            case NavIconKind.Calendar:
                DrawCalendar(icon, 1); // состояние покоя (контент виден), не 0 — без анимации
                break;
            case NavIconKind.Document:
                DrawDocument(icon, 1);
                break;
            case NavIconKind.Person:
                icon.Data = PersonGeometry();
                // DrawPerson silently does nothing without this transform, so it must be set
                // before the call; the centre (12,12) makes scaling happen about the icon's
                // middle.
                icon.RenderTransform = new ScaleTransform { CenterX = 12, CenterY = 12 };
                DrawPerson(icon, 1);
                break;
            case NavIconKind.Menu:
                // No transform is set here; PlayMenuPress adds one lazily on the first press.
                DrawMenu(icon);
                break;
        }
        return icon;
    }

    /// <summary>
    /// Проиграть анимацию один раз (клик по вкладке). Расписание (400мс) — точки
    /// дней по очереди всплывают с перелётом масштаба 1.2 и оседают до 1.0;
    /// запись (500мс) — строки стираются и пишутся заново;
    /// человек (400мс) — сжатие, перелёт и возврат масштаба. Меню — без анимации.
    /// </summary>
    public static void Play(PathIcon icon, NavIconKind kind)
    {
        // Menu and any other kind fall through with no animation; the menu press goes through
        // SetMenuState instead.
        switch (kind)
        {
            case NavIconKind.Calendar: Play(icon, 400, DrawCalendar); break;
            case NavIconKind.Document: Play(icon, 500, DrawDocument); break;
            case NavIconKind.Person: Play(icon, 400, DrawPerson); break;
        }
    }

    /// <summary>Состояние гамбургера: иконка всегда рисуется тремя линиями.
    /// animate — проиграть жест нажатия (клик), иначе только перерисовка.</summary>
    public static void SetMenuState(PathIcon icon, bool open, bool animate)
    {
        // Geometry is rebuilt on every call, whether or not the press gesture plays.
        DrawMenu(icon);
        if (animate)
        {
            PlayMenuPress(icon);
        }
    }

    /// <summary>Жест нажатия 360мс по scaleX: сжимается до 0.62
    /// (первые 30%), растягивается до 1.18 (следующие 35%), возвращается
    /// к 1.00 (последние 35%).</summary>
    private static void PlayMenuPress(PathIcon icon)
    {
        // Reuses an existing ScaleTransform so repeated presses animate the same object instead of
        // replacing it.
        var scale = icon.RenderTransform as ScaleTransform;
        if (scale is null)
        {
            scale = new ScaleTransform { CenterX = 12, CenterY = 12 };
            icon.RenderTransform = scale;
        }
        Play(icon, 360, (ic, u) =>
        {
            // только ScaleX, ScaleY не меняется
            double sx;
            if (u <= 0.3)
            {
                // Phase ends chain without jumps: 1.0−0.38 = 0.62 at u=0.3, 0.62+0.56 = 1.18 at
                // u=0.65, 1.18−0.18 = 1.0 at u=1.
                sx = 1.0 - 0.38 * EaseInOut(u / 0.3);
            }
            else if (u <= 0.65)
            {
                sx = 0.62 + 0.56 * EaseOutCubic((u - 0.3) / 0.35);
            }
            else
            {
                sx = 1.18 - 0.18 * EaseInOut((u - 0.65) / 0.35);
            }
            scale.ScaleX = sx;
        });
    }

    /// <summary>Запуск анимации заданной длительности; тик ~60fps пока есть активные.</summary>
    private static void Play(PathIcon icon, double durationMs, Action<PathIcon, double> update)
    {
        // Only one animation per icon: a second click restarts from zero rather than leaving two
        // updates fighting over the same icon.
        Active.RemoveAll(a => a.Icon == icon);
        Active.Add(new ActiveAnim(icon, Clock.Elapsed.TotalMilliseconds, durationMs, update));
        // Frame 0 is drawn synchronously so the icon doesn't show its old state until the first
        // tick, up to 16 ms later.
        update(icon, 0);
        EnsureTimer();
    }

    private static void EnsureTimer()
    {
        if (_timer is null)
        {
            // Off a thread with a dispatcher queue no timer is made; the entry stays in Active and
            // is resolved by the next Play that does start the timer.
            DispatcherQueue? q = DispatcherQueue.GetForCurrentThread();
            if (q is null) return;
            _timer = q.CreateTimer();
            // About 60 fps; tick spacing may drift, but progress comes from Clock, so durations
            // still hold.
            _timer.Interval = TimeSpan.FromMilliseconds(16);
            _timer.Tick += (_, _) => Tick();
        }
        if (!_timer.IsRunning) _timer.Start();
    }

    private static void Tick()
    {
        double now = Clock.Elapsed.TotalMilliseconds;
        // Walks backwards so RemoveAt does not shift entries that are still unvisited.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            ActiveAnim a = Active[i];
            // Example: start 1000, duration 400, now 1200 gives p = 0.5; a late tick clamps to 1,
            // so the last frame is always exactly the resting state.
            double p = Math.Clamp((now - a.Start) / a.Duration, 0, 1);
            a.Update(a.Icon, p);
            // The p = 1 frame is drawn before removal, leaving the icon at rest.
            if (p >= 1) Active.RemoveAt(i);
        }
        if (Active.Count == 0) _timer?.Stop();
    }

    // --- Расписание ---

    /// <summary>Кадр анимации расписания: u∈[0,1]. Шесть точек дней (3×2)
    /// стартуют с задержкой i*50/400 и появляются за 37.5% длительности
    /// (DotScale); в покое все точки видны с полным размером.</summary>
    private static void DrawCalendar(PathIcon icon, double u)
    {
        // Group fills EvenOdd, so the inner Rect cuts a window out of the rounded frame and dots
        // inside it are filled again (three overlaps).
        var parts = new List<Geometry>
        {
            RoundedRect(3, 4, 18, 18, 2),
            Rect(5, 9, 14, 11),
            Rect(6, 2, 2, 2),
            Rect(16, 2, 2, 2),
        };
        (double X, double Y)[] dots = new (double, double)[]
        {
            (8, 12), (12, 12), (16, 12), (8, 17), (12, 17), (16, 17),
        };
        for (int i = 0; i < dots.Length; i++)
        {
            // Dot i starts at i × 0.125; the last dot starts at 0.625 and its 0.375 span ends
            // exactly at u = 1.
            double t = i * 50.0 / 400;
            double pu = Math.Clamp((u - t) / 0.375, 0, 1);
            double s = DotScale(pu);
            const double r = 1.5;
            // Near-zero dots are skipped so no degenerate rectangle enters the group.
            if (s <= 0.02)
            {
                continue;
            }
            // Dots are drawn as squares of side 2·cr, for example 3.6 at the 1.2 overshoot.
            double cr = r * s;
            parts.Add(Rect(dots[i].X - cr, dots[i].Y - cr, cr * 2, cr * 2));
        }
        icon.Data = Group(parts);
    }

    /// <summary>Масштаб точки: до 55% растёт 0→1.2 (ease-out cubic),
    /// затем оседает 1.2→1.0 (ease-in-out).</summary>
    private static double DotScale(double u)
    {
        if (u <= 0) return 0;
        if (u >= 1) return 1;
        if (u < 0.55)
        {
            // At u = 0.55 this gives 1.2, matching the start of the settle branch.
            return EaseOutCubic(u / 0.55) * 1.2;
        }
        return 1.2 - 0.2 * EaseInOut((u - 0.55) / 0.45);
    }

    // --- Запись ---

    private static void DrawDocument(PathIcon icon, double u)
    {
        // Lines retract bottom-first (third at 0.00, second at 0.06, first at 0.12) and rewrite
        // top-first (0.40–0.56, 0.56–0.76, 0.76–1.00); the third line is shorter.
        double w1 = LineWidth(u, 0.12, 0.20, 0.40, 0.56, 10.6);
        double w2 = LineWidth(u, 0.06, 0.14, 0.56, 0.76, 10.6);
        double w3 = LineWidth(u, 0.00, 0.08, 0.76, 1.00, 7.42);
        var parts = new List<Geometry>
        {
            RoundedRect(3, 3, 18, 18, 2),
            new EllipseGeometry { Center = new Point(12, 3), RadiusX = 1, RadiusY = 1 },
        };
        // A width threshold keeps near-empty rectangles out of the geometry.
        if (w1 > 0.05) parts.Add(Rect(7, 7, w1, 2));
        if (w2 > 0.05) parts.Add(Rect(7, 11, w2, 2));
        if (w3 > 0.05) parts.Add(Rect(7, 15, w3, 2));
        icon.Data = Group(parts);
    }

    /// <summary>Ширина строки записи: полная → стирается (ease-in-out, full→0)
    /// → пауза → пишется заново (ease-out cubic, 0→full) → полная.</summary>
    private static double LineWidth(double t, double retractStart, double retractEnd, double writeStart, double writeEnd, double full)
    {
        // Each span must have a positive length or its division breaks. Example: first line at t =
        // 0.48 gives (0.48−0.40)/0.16 = 0.5, eased to 0.875, width ≈ 9.28.
        if (t < retractStart) return full;
        if (t < retractEnd) return full * (1.0 - EaseInOut((t - retractStart) / (retractEnd - retractStart)));
        if (t < writeStart) return 0;
        if (t < writeEnd) return full * EaseOutCubic((t - writeStart) / (writeEnd - writeStart));
        return full;
    }

    // --- Человек ---

    /// <summary>Голова — круг r=4 с центром (12, 8), тело — плечи
    /// кривыми Безье от y=14 до y=18 и прямой низ до y=20, FillRule Nonzero.</summary>
    private static Geometry PersonGeometry()
    {
        // Head and body don't overlap (head bottom y = 12, body top y = 14), so Nonzero simply
        // fills both.
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        g.Children.Add(new EllipseGeometry { Center = new Point(12, 8), RadiusX = 4, RadiusY = 4 });
        var f = new PathFigure { StartPoint = new Point(12, 14), IsClosed = true };
        f.Segments.Add(new BezierSegment { Point1 = new Point(9.33, 14), Point2 = new Point(4, 15.34), Point3 = new Point(4, 18) });
        f.Segments.Add(new LineSegment { Point = new Point(4, 20) });
        f.Segments.Add(new LineSegment { Point = new Point(20, 20) });
        f.Segments.Add(new LineSegment { Point = new Point(20, 18) });
        f.Segments.Add(new BezierSegment { Point1 = new Point(20, 15.34), Point2 = new Point(14.67, 14), Point3 = new Point(12, 14) });
        var pg = new PathGeometry();
        pg.Figures.Add(f);
        g.Children.Add(pg);
        return g;
    }

    /// <summary>Равномерный масштаб человека (ease-in-out по фазам):
    /// первая фаза 1.0→0.78 (до 25%), вторая 0.78→1.15 (до 62.5%),
    /// третья 1.15→1.0.</summary>
    private static void DrawPerson(PathIcon icon, double u)
    {
        // Icons without a ScaleTransform are left untouched.
        if (icon.RenderTransform is not ScaleTransform scale) return;
        double sv;
        if (u <= 0.25)
        {
            sv = 1.0 - 0.22 * EaseInOut(u / 0.25);
        }
        else if (u <= 0.625)
        {
            sv = 0.78 + 0.37 * EaseInOut((u - 0.25) / 0.375);
        }
        else
        {
            sv = 1.15 - 0.15 * EaseInOut((u - 0.625) / 0.375);
        }
        scale.ScaleX = sv;
        scale.ScaleY = sv;
    }

    /// <summary>
    /// Three full-width bars with equal 6-unit spacing; they never overlap, so the fill rule has no
    /// visible effect.
    /// </summary>
    private static void DrawMenu(PathIcon icon)
    {
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        g.Children.Add(Rect(4, 5, 16, 2));
        g.Children.Add(Rect(4, 11, 16, 2));
        g.Children.Add(Rect(4, 17, 16, 2));
        icon.Data = g;
    }

    // --- геометрия ---

    private static GeometryGroup Group(List<Geometry> parts)
    {
        // EvenOdd lets overlapping parts cancel; the calendar's inner window depends on this.
        var g = new GeometryGroup { FillRule = FillRule.EvenOdd };
        foreach (Geometry p in parts) g.Children.Add(p);
        return g;
    }

    private static RectangleGeometry Rect(double x, double y, double w, double h) =>
        new() { Rect = new Rect(x, y, w, h) };

    private static PathGeometry RoundedRect(double x, double y, double w, double h, double r)
    {
        // The outline starts just after the top-left corner and runs clockwise with quarter arcs
        // of radius r; r should not exceed half of w or h.
        var f = new PathFigure { StartPoint = new Point(x + r, y), IsClosed = true };
        f.Segments.Add(new LineSegment { Point = new Point(x + w - r, y) });
        f.Segments.Add(new ArcSegment { Point = new Point(x + w, y + r), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        f.Segments.Add(new LineSegment { Point = new Point(x + w, y + h - r) });
        f.Segments.Add(new ArcSegment { Point = new Point(x + w - r, y + h), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        f.Segments.Add(new LineSegment { Point = new Point(x + r, y + h) });
        f.Segments.Add(new ArcSegment { Point = new Point(x, y + h - r), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        f.Segments.Add(new LineSegment { Point = new Point(x, y + r) });
        f.Segments.Add(new ArcSegment { Point = new Point(x + r, y), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        var pg = new PathGeometry();
        pg.Figures.Add(f);
        return pg;
    }

    private static double EaseOutCubic(double t)
    {
        // Clamping lets callers pass phase values outside 0..1; the result stays in 0..1.
        t = Math.Clamp(t, 0, 1);
        return 1 - Math.Pow(1 - t, 3);
    }

    private static double EaseInOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Quadratic in-out: both branches give 0.5 at t = 0.5, so the curve is continuous.
        return t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
    }

    /// <summary>
    /// A monotonic clock started when the type initialises; every ActiveAnim.Start is measured
    /// against it.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Shared by all icons with no locking; Play and Tick both change it.
    /// </summary>
    private static readonly List<ActiveAnim> Active = new();
    /// <summary>
    /// Created once, on the dispatcher queue of the first thread that calls EnsureTimer.
    /// </summary>
    private static DispatcherQueueTimer? _timer;

    /// <summary>
    /// One record per running animation: its icon, start time, length and per-frame draw callback.
    /// </summary>
    private sealed class ActiveAnim
    {
        public ActiveAnim(PathIcon icon, double start, double duration, Action<PathIcon, double> update)
        {
            Icon = icon;
            Start = start;
            Duration = duration;
            Update = update;
        }

        public PathIcon Icon { get; }
        public double Start { get; }
        public double Duration { get; }
        public Action<PathIcon, double> Update { get; }
    }
}
