/*
 * Draws and animates a 24-unit theme icon in four views: sun, moon, and each of them with a letter
 * «А». Each frame is a Nonzero GeometryGroup of polygons assigned to one shared PathIcon. Make
 * stores that icon and sets Draw as the OnChange callback of the shared Progress animation. MoveTo
 * records a from→to pair, sets Progress to 0 and hands it to Motion.Run with a target of 1 over
 * 1000 ms. Draw turns the progress into milliseconds and builds either a static shape or an Edge
 * frame from scratch. All state is static, so MoveTo and Draw act only on the icon from the latest
 * Make call.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace UniversitySchedule.Win.Controls;

/// <summary>
/// Иконка темы: все формы лежат в 24-единичном пространстве, строятся как
/// полигоны и отдаются в PathIcon как геометрия. Анимация — покадровая:
/// каждый кадр пересобирает геометрию заново.
/// </summary>
public static class ThemeIcons
{
    // ---------- чертёж ---------------------------------------------------
    private const double K = 1.0;

    /// <summary>
    /// Radius of the sun disk. The moon radius 9 scaled by 0.7222 (9 × 0.7222 ≈ 6.5) matches it,
    /// which lets sun↔moon transitions start or end on this exact disk.
    /// </summary>
    private const double CellW = 6.5;

    /// <summary>
    /// Ray angles in radians at 45° steps, 0 through 315°; a ray index must be in 0..7.
    /// </summary>
    private static readonly double[] Deg =
        Enumerable.Range(0, 8).Select(i => i * 45.0 * Math.PI / 180.0).ToArray();

    // ---------- сиквенсы -------------------------------------------------

    /// <summary>Один темп на все движущиеся тела темы.</summary>
    private static readonly Anim Progress = new(1.0);

    /// <summary>
    /// Segments per arc in Crescent; each arc adds up to ArcSteps + 1 points.
    /// </summary>
    private const int ArcSteps = 48;

    /// <summary>Как тема показывает себя: светлый/тёмный — по выбранному
    /// режиму; авто — по системе, со знаком «А».</summary>
    public static ThemeVis VisOf(int mode, bool systemDark) => mode switch
    {
        1 => ThemeVis.Light,
        2 => ThemeVis.Dark,
        _ => systemDark ? ThemeVis.DarkA : ThemeVis.LightA,
    };

    /// <summary>
    /// Overwrites the static host, view pair and OnChange callback, so calling it again detaches
    /// any earlier icon from further updates.
    /// </summary>
    public static PathIcon Make(ThemeVis initial)
    {
        var icon = new PathIcon { Width = 24, Height = 24 };
        _host = icon;
        _from = _to = initial;
        Progress.OnChange = Draw;
        Draw();
        return icon;
    }

    /// <summary>
    /// Shared frame state read by Draw: the host icon, the view being left, the target view, and
    /// whether a transition is in flight.
    /// </summary>
    private static PathIcon? _host;
    private static ThemeVis _from, _to;
    private static bool _playing;

    /// <summary>Перемещение к новому виду: таймлайн 1000 мс. Тот же вид —
    /// только перерисовка.</summary>
    public static void MoveTo(ThemeVis next)
    {
        // MoveTo before any Make call does nothing.
        if (_host is null)
            return;
        if (next == _to)
        {
            Draw();
            return;
        }
        // A call during a running transition starts the new one from the previous target, not from
        // the frame on screen, because _from takes _to and progress resets to 0.
        _from = _to;
        _to = next;
        _playing = true;
        // The value returned by Begin is passed on to Motion.Run unchanged.
        var gen = Progress.Begin();
        Progress.Set(0);
        Motion.Run(Progress, 1, 1000, gen);
    }

    /// <summary>Мгновенная остановка на конечном кадре.</summary>
    public static void Settle(ThemeVis v)
    {
        // With _from equal to _to, Draw renders Static(v) whatever the progress.
        _from = _to = v;
        _playing = false;
        Progress.Set(1);
    }

    private static void Draw()
    {
        if (_host is null)
            return;
        // Progress is treated as a 0..1 fraction of the 1000 ms timeline; for example, 0.65 gives
        // ms = 650.
        double ms = Progress.Value * 1000.0;
        // The static target is used outside a transition, at or past 1000 ms, and when both views
        // match, so Edge only ever sees two different views.
        _host.Data = !_playing || ms >= 1000 || _from == _to ? Static(_to) : Edge(_from, _to, ms);
    }

    /// <summary>Кадр перемещения на момент ms (боевой ход — через Draw).</summary>
    public static Geometry FrameOf(ThemeVis from, ThemeVis to, double ms) =>
        from == to || ms >= 1000 ? Static(to) : Edge(from, to, ms);

    /// <summary>Статичные начертания каждого вида.</summary>
    private static Geometry Static(ThemeVis v)
    {
        var b = new GeometryBuilder();
        switch (v)
        {
            case ThemeVis.Light: // солнце: 8 лучей + круг
                Rays(b, 1.0);
                b.Circle(12, 12, CellW);
                break;
            case ThemeVis.LightA: // авто-светлый: + вырезанное «А»
                Rays(b, 1.0);
                b.Circle(12, 12, CellW);
                // Under Nonzero filling, the subtracted «А» outline lies inside the sun disk and
                // cancels it, and adding back its triangular hole refills that triangle.
                b.Sub(AOutL);
                b.Add(AHoleL);
                break;
            // The cutout centre is about 6.36 from (12, 12), which is under 9 + 5.4 but more than
            // 9 − 5.4, so Moon draws a crescent.
            case ThemeVis.Dark: // луна: диск r9, вырез: центр (16.5,7.5) r5.4
                Moon(b, 9, 16.5, 7.5, 5.4);
                break;
            case ThemeVis.DarkA: // авто-тёмный: то же + «А» поверх выреза
                Moon(b, 9, 16.5, 7.5, 5.4);
                b.Add(AOut);
                b.Sub(AHole);
                break;
        }
        return b.Build();
    }

    /// <summary>Кадр перехода from→to на момент ms: каждое тело идёт по своей
    /// задержке, длительности и кривой.</summary>
    private static Geometry Edge(ThemeVis from, ThemeVis to, double ms)
    {
        var b = new GeometryBuilder();
        // Every ordered pair of two different named views has its own case; each body's timing
        // comes from Phase with its own delay, duration and curve.
        switch (from, to)
        {
            case (ThemeVis.Light, ThemeVis.Dark): // из СВЕТЛОГО: лучи уходят, диск становится луной
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Phase(ms, i * 28.571, 300, EaseStd));
                // The disk grows during 500..1000 ms. At tn = 0 the radius is 9 × 0.7222 ≈ 6.5 and
                // the cutout centre is (25.5, −1.5), about 19.1 away, farther than 6.5 + 5.4. Moon
                // therefore draws a plain disk matching the sun, and the cutout then slides in to
                // (16.5, 7.5).
                double tn = Phase(ms, 500, 500, EaseOutCubic);
                Moon(b, 9 * (0.7222 + 0.2778 * tn), 16.5 + 9 * (1 - tn), 7.5 - 9 * (1 - tn), 5.4);
                break;

            case (ThemeVis.Dark, ThemeVis.DarkA): // из ТЁМНОГО в ТЁМНЫЙ-А: «А» пишется
                Moon(b, 9, 16.5, 7.5, 5.4);
                // The letter is written stroke by stroke: left leg 0–300 ms, right leg 340–640 ms,
                // crossbar 680–1000 ms.
                for (int i = 0; i < 3; i++)
                    b.Add(GrowPart(MoonPiece[i], Write[i], Phase(ms, WriteDelay[i], WriteDur[i], EaseOutCubic)));
                break;

            case (ThemeVis.DarkA, ThemeVis.Light):
                // First the cutout slides out (tm, 0..500 ms), then the disk shrinks from radius 9
                // toward about 6.5 (ta, 500..1000 ms).
                double tm = Phase(ms, 0, 500, EaseInOut), ta = Phase(ms, 500, 500, EaseOutCubic);
                double sm = 1 - 0.2778 * ta;
                Moon(b, 9 * sm, 16.5 + 9 * tm, 7.5 - 9 * tm, 5.4);
                // The «А» scales about (12, 12) together with the disk. At ta = 0, sm is 1, so
                // Shift hands back the stored list without copying.
                b.Add(Shift(AOut, 0, 0, ta > 0 ? sm : 1));
                b.Sub(Shift(AHole, 0, 0, ta > 0 ? sm : 1));
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Phase(ms, 700 - i * 28.571, 200, EaseStd));
                break;

            case (ThemeVis.DarkA, ThemeVis.LightA):
                double tm7 = Phase(ms, 0, 500, EaseInOut), ta7 = Phase(ms, 500, 500, EaseOutCubic);
                double sm7 = 1 - 0.2778 * ta7;
                Moon(b, 9 * sm7, 16.5 + 9 * tm7, 7.5 - 9 * tm7, 5.4);
                b.Add(Shift(AOut, 0, 0, ta7 > 0 ? sm7 : 1));
                b.Sub(Shift(AHole, 0, 0, ta7 > 0 ? sm7 : 1));
                // Carve starts at 500 ms, so the sun's «А» is cut only once the disk is shrinking.
                Carve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Phase(ms, 700 - i * 28.571, 200, EaseStd));
                break;

            case (ThemeVis.Dark, ThemeVis.LightA):
                double tm2 = Phase(ms, 0, 500, EaseInOut), ta2 = Phase(ms, 500, 500, EaseOutCubic);
                double sm2 = 1 - 0.2778 * ta2;
                Moon(b, 9 * sm2, 16.5 + 9 * tm2, 7.5 - 9 * tm2, 5.4);
                Carve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Phase(ms, 700 - i * 28.571, 200, EaseStd));
                break;

            case (ThemeVis.LightA, ThemeVis.DarkA): // из СВЕТЛОГО-А: «А» стирается, солнце становится луной
                // Mirror of the sun-making transitions: the disk first grows from about 6.5 to 9
                // (0..500 ms), then the cutout slides in from (25.5, −1.5) (500..1000 ms).
                double tm3 = Phase(ms, 500, 500, EaseInOut), ta3 = Phase(ms, 0, 500, EaseOutCubic);
                double sm3 = 1 - 0.2778 * (1 - ta3);
                Moon(b, 9 * sm3, 16.5 + 9 * (1 - tm3), 7.5 - 9 * (1 - tm3), 5.4);
                // The moon's «А» appears whole from 500 ms, after the disk has reached full size.
                if (ms >= 500)
                {
                    b.Add(AOut);
                    b.Sub(AHole);
                }
                // The sun's «А» is filled back in during 0..500 ms: crossbar first, then right
                // leg, then left leg.
                Uncarve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Phase(ms, 100 + i * 28.571, 200, EaseRayIn));
                break;

            case (ThemeVis.Light, ThemeVis.LightA): // из СВЕТЛОГО в СВЕТЛЫЙ-А
                Rays(b, 1.0);
                b.Circle(12, 12, CellW);
                // Carve's delays start at 500 ms, so nothing changes during the first half of this
                // transition.
                Carve(b, ms);
                break;

            case (ThemeVis.LightA, ThemeVis.Light): // из СВЕТЛОГО-А в СВЕТЛЫЙ: вырез «А» затягивается
                Rays(b, 1.0);
                b.Circle(12, 12, CellW);
                for (int i = 0; i < 3; i++)
                {
                    var ease = i == 2 ? EaseCross : EaseOutCubic;
                    // Erasing runs crossbar (0–320 ms), right leg (360–660 ms), left leg (700–1000
                    // ms). RemainPart keeps the part of each cutout toward the end of its Erase
                    // stroke, so the hole closes from the stroke's start.
                    b.Sub(RemainPart(SunPiece[i], Erase[i], Phase(ms, EraseDelay[i], EraseDur[i], ease)));
                }
                break;

            case (ThemeVis.DarkA, ThemeVis.Dark):
                Moon(b, 9, 16.5, 7.5, 5.4);
                // k walks the pieces as crossbar, right leg, left leg. WriteBack reverses each
                // writing stroke, so each piece disappears from the point where it was last
                // written.
                int[] rev = [2, 1, 0];
                double[] r1 = [0, 360, 700], r2 = [320, 300, 300];
                for (int k = 0; k < 3; k++)
                {
                    int i = rev[k];
                    var ease = k == 0 ? EaseCross : EaseOutCubic;
                    b.Add(RemainPart(MoonPiece[i], WriteBack[i], Phase(ms, r1[k], r2[k], ease)));
                }
                break;

            case (ThemeVis.Light, ThemeVis.DarkA): // из СВЕТЛОГО в ТЁМНЫЙ-А
                double tm5 = Phase(ms, 500, 500, EaseInOut), ta5 = Phase(ms, 0, 500, EaseOutCubic);
                double sm5 = 1 - 0.2778 * (1 - ta5);
                Moon(b, 9 * sm5, 16.5 + 9 * (1 - tm5), 7.5 - 9 * (1 - tm5), 5.4);
                if (ms >= 500)
                {
                    b.Add(AOut);
                    b.Sub(AHole);
                }
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Phase(ms, 100 + i * 28.571, 200, EaseRayIn));
                break;

            case (ThemeVis.LightA, ThemeVis.Dark):
                double tm6 = Phase(ms, 500, 500, EaseInOut), ta6 = Phase(ms, 0, 500, EaseOutCubic);
                double sm6 = 1 - 0.2778 * (1 - ta6);
                Moon(b, 9 * sm6, 16.5 + 9 * (1 - tm6), 7.5 - 9 * (1 - tm6), 5.4);
                Uncarve(b, ms);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, 1 - Phase(ms, 100 + i * 28.571, 200, EaseRayIn));
                break;

            case (ThemeVis.Dark, ThemeVis.Light):
                double a7 = Phase(ms, 0, 500, EaseInOut);
                Moon(b, 9 * (1 - 0.2778 * Phase(ms, 500, 500, EaseOutCubic)),
                    16.5 + 9 * a7, 7.5 - 9 * a7, 5.4);
                for (int i = 0; i < 8; i++)
                    Rays(b, i, Phase(ms, 700 - i * 28.571, 200, EaseStd));
                break;

            // Reached only when both views are equal or a value has no case above; it returns the
            // target's static shape.
            default:
                return Static(to);
        }
        return b.Build();
    }

    /// <summary>
    /// Cuts the sun's «А» pieces one after another: left leg 500–660 ms, right leg 680–840 ms,
    /// crossbar 860–1000 ms.
    /// </summary>
    private static void Carve(GeometryBuilder b, double ms)
    {
        for (int i = 0; i < 3; i++)
            b.Sub(GrowPart(SunPiece[i], CarveStrokes[i], Phase(ms, CarveDelay[i], CarveDur[i], EaseOutCubic)));
    }

    /// <summary>
    /// Reverse of Carve with an easing that accelerates: pieces shrink back toward their stroke
    /// start, crossbar first (0–140 ms) and left leg last (340–500 ms).
    /// </summary>
    private static void Uncarve(GeometryBuilder b, double ms)
    {
        for (int i = 0; i < 3; i++)
            b.Sub(GrowPart(SunPiece[i], CarveStrokes[i], 1 - Phase(ms, UncarveDelay[i], UncarveDur[i], EaseInCubic)));
    }

    /// <summary>Часть штриха длиной p×полная: тело, срезанное полуплоскостью
    /// поперёк оси штриха.</summary>
    private static List<Point>? GrowPart(List<Point> piece, Stroke stroke, double p)
    {
        // Near-zero progress yields null, which the builder skips, so no sliver is drawn.
        if (p <= 0.001)
            return null;
        if (p >= 0.999)
            return piece;
        // s0..s1 is the piece's extent along the stroke axis; the cut at s0 + (s1 − s0)·p keeps
        // the part nearest the stroke start. For example, s0 = 0, s1 = 6 and p = 0.5 keep
        // everything with projection ≤ 3.
        var (s0, s1) = Span(piece, stroke);
        // A piece with no extent along the axis is shown whole instead of being clipped.
        if (s1 - s0 < 1e-6)
            return piece;
        var (ux, uy) = Unit(stroke);
        return HalfPlane(piece, stroke.X1, stroke.Y1, ux, uy, s0 + (s1 - s0) * p, true);
    }

    /// <summary>Остаток штриха после среза на p×полная вдоль оси штриха.</summary>
    private static List<Point>? RemainPart(List<Point> piece, Stroke stroke, double p)
    {
        // Complement of GrowPart: full progress leaves nothing, and zero progress leaves the whole
        // piece.
        if (p >= 1)
            return null;
        if (p <= 0)
            return piece;
        var (s0, s1) = Span(piece, stroke);
        // A piece with no extent along the axis vanishes here, unlike GrowPart.
        if (s1 - s0 < 1e-6)
            return null;
        var (ux, uy) = Unit(stroke);
        // Keeps the side with projection ≥ the cut, the part farther along the stroke.
        return HalfPlane(piece, stroke.X1, stroke.Y1, ux, uy, s0 + (s1 - s0) * p, false);
    }

    /// <summary>
    /// Smallest and largest projection of the piece's vertices onto the stroke direction, measured
    /// from the stroke start.
    /// </summary>
    private static (double Lo, double Hi) Span(List<Point> piece, Stroke s)
    {
        var (ux, uy) = Unit(s);
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var p in piece)
        {
            double t = (p.X - s.X1) * ux + (p.Y - s.Y1) * uy;
            lo = Math.Min(lo, t);
            hi = Math.Max(hi, t);
        }
        return (lo, hi);
    }

    private static (double X, double Y) Unit(Stroke s)
    {
        double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1;
        // The length floor avoids division by zero; a zero-length stroke gives the axis (0, 0).
        double l = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
        return (dx / l, dy / l);
    }

    /// <summary>Сечение многоугольника полуплоскостью {(P−O)·Axis ≤ threshold} (keepBelow)
    /// или ≥ (!keepBelow). Меньше трёх точек — пусто.</summary>
    private static List<Point>? HalfPlane(List<Point> poly, double ox, double oy,
        double dx, double dy, double threshold, bool keepBelow)
    {
        // Clips against one boundary line, walking each edge once. A vertex on the kept side is
        // copied, and an edge crossing the boundary adds the crossing point.
        var list = new List<Point>(poly.Count + 2);
        for (int k = 0; k < poly.Count; k++)
        {
            Point p1 = poly[k], p2 = poly[(k + 1) % poly.Count];
            double g1 = (p1.X - ox) * dx + (p1.Y - oy) * dy - threshold;
            double g2 = (p2.X - ox) * dx + (p2.Y - oy) * dy - threshold;
            bool in1 = keepBelow ? g1 <= 0 : g1 >= 0;
            bool in2 = keepBelow ? g2 <= 0 : g2 >= 0;
            if (in1)
                list.Add(p1);
            if (in1 != in2)
            {
                // Both g values have opposite kept status here, so they differ and the division is
                // defined; u is the fraction along p1→p2 where g reaches zero.
                double u = g1 / (g1 - g2);
                list.Add(new Point(p1.X + (p2.X - p1.X) * u, p1.Y + (p2.Y - p1.Y) * u));
            }
        }
        // Fewer than three points can't form an area, and a null result is ignored by the builder.
        if (list.Count < 3)
            return null;
        return list;
    }

    /// <summary>Все 8 лучей в масштабе s.</summary>
    private static void Rays(GeometryBuilder b, double s)
    {
        for (int i = 0; i < 8; i++)
            Rays(b, i, s);
    }

    /// <summary>Луч i — капсула от r8.5 до r10 толщины 2, всё в масштабе s.</summary>
    private static void Rays(GeometryBuilder b, int i, double s)
    {
        // A ray scaled to almost nothing is left out.
        if (s <= 0.01)
            return;
        // Both ends and the thickness scale about the centre. For example, ray 2 (90°) at s = 1
        // runs from (12, 20.5) to (12, 22) with width 2.
        double cos = Math.Cos(Deg[i]), sin = Math.Sin(Deg[i]);
        b.Add(Capsule(new Point(12 + 8.5 * s * cos, 12 + 8.5 * s * sin),
            new Point(12 + 10 * s * cos, 12 + 10 * s * sin), 2 * s));
    }

    /// <summary>Диск радиуса diskR в центре холста минус круг выреза (ncx, ncy, nr).</summary>
    private static void Moon(GeometryBuilder b, double diskR, double ncx, double ncy, double nr)
    {
        // A vanishing disk or cutout draws nothing; a vanishing cutout doesn't fall back to a full
        // disk.
        if (diskR <= 0.02 || nr <= 0.02)
            return;
        // d is the distance between the disk centre (12, 12) and the cutout centre; the branches
        // below test it against the two radii.
        double d = Math.Sqrt((ncx - 12) * (ncx - 12) + (ncy - 12) * (ncy - 12));
        if (d >= diskR + nr)
        {
            b.Circle(12, 12, diskR);
            return;
        }
        // The cutout covers the whole disk, so nothing is drawn.
        if (d <= nr - diskR)
            return;
        // The cutout lies inside the disk, so the disk is drawn with a subtracted hole. Nonzero
        // filling needs the hole inside the body, or its opposite winding would fill.
        if (d + nr <= diskR)
        {
            b.Circle(12, 12, diskR);
            b.Sub(Circle(ncx, ncy, nr));
            return;
        }
        // Partial overlap; Moon's checks ensure d > 0 before Crescent divides by it.
        b.Add(Crescent(12, 12, diskR, ncx, ncy, nr));
    }

    // ---------- фигуры (24-единичное пространство) -------------------------

    /// <summary>Оси штрихов «А» на луне: левая нога, правая нога, перекладина.</summary>
    private static readonly Stroke[] Write =
    [
        new(16.6, 4.6, 14.6, 10.5),
        new(16.4, 4.6, 18.4, 10.5),
        new(15.82, 8.55, 17.18, 8.55),
    ];
    /// <summary>
    /// Write, WriteDelay and WriteDur are matched by index: left leg, right leg, crossbar.
    /// </summary>
    private static readonly double[] WriteDelay = [0, 340, 680];
    private static readonly double[] WriteDur = [300, 300, 320];

    /// <summary>
    /// Same axes with start and end swapped, used to take the moon's letter apart from the end back
    /// to the start.
    /// </summary>
    private static readonly Stroke[] WriteBack =
        Write.Select(s => new Stroke(s.X2, s.Y2, s.X1, s.Y1)).ToArray();

    /// <summary>
    /// Axes for closing the sun's cut letter: legs run from the bottom up, and the crossbar runs
    /// from right to left.
    /// </summary>
    private static readonly Stroke[] Erase =
    [
        new(10.1, 15.35, 11.75, 9.05),
        new(13.9, 15.35, 12.25, 9.05),
        new(12.68, 13.05, 11.32, 13.05),
    ];
    /// <summary>
    /// Indexed like Erase, so the crossbar (index 2) has no delay and the left leg waits 700 ms.
    /// </summary>
    private static readonly double[] EraseDelay = [700, 360, 0];
    private static readonly double[] EraseDur = [300, 300, 320];

    /// <summary>Оси штрихов «А», вырезаемого в солнце.</summary>
    private static readonly Stroke[] CarveStrokes =
    [
        new(11.75, 8.9, 10.1, 15.35),
        new(12.25, 8.9, 13.9, 15.35),
        new(11, 13.05, 13, 13.05),
    ];
    /// <summary>
    /// Carve timings by piece: left leg, right leg, crossbar.
    /// </summary>
    private static readonly double[] CarveDelay = [500, 680, 860];
    private static readonly double[] CarveDur = [160, 160, 140];
    /// <summary>
    /// Uncarve timings: the crossbar goes first and the left leg last.
    /// </summary>
    private static readonly double[] UncarveDelay = [340, 160, 0];
    private static readonly double[] UncarveDur = [160, 160, 140];

    /// <summary>Кривые сиквенсов (cubic-bezier).</summary>
    private static readonly Func<double, double> EaseStd = Easing.Bezier(0.4, 0, 0.2, 1);
    private static readonly Func<double, double> EaseOutCubic = Easing.Bezier(0.215, 0.61, 0.355, 1);
    private static readonly Func<double, double> EaseInOut = Easing.Bezier(0.645, 0.045, 0.355, 1);
    private static readonly Func<double, double> EaseCross = Easing.Bezier(0.65, 0, 0.35, 1);
    private static readonly Func<double, double> EaseInCubic = Easing.Bezier(0.55, 0.055, 0.675, 0.19);
    private static readonly Func<double, double> EaseRayIn = Easing.Bezier(0.8, 0, 0.6, 1);

    /// <summary>«А» у выреза луны: контур и треугольное отверстие.</summary>
    private static readonly List<Point> AOut = Of(16, 4.6, 17, 4.6, 18.95, 10.4, 17.65, 10.4, 17.18, 9, 15.82, 9, 15.35, 10.4, 14.05, 10.4);
    private static readonly List<Point> AHole = Of(16.12, 8.1, 16.88, 8.1, 16.5, 6.98);

    /// <summary>Тот же «А», сдвинутый на (−4.5, +4.5) — в солнце.</summary>
    private static readonly List<Point> AOutL = Shift(AOut, -4.5, 4.5, 1);
    private static readonly List<Point> AHoleL = Shift(AHole, -4.5, 4.5, 1);

    /// <summary>Список точек из пар координат.</summary>
    private static List<Point> Of(params double[] xy)
    {
        var l = new List<Point>();
        // Reads x, y pairs; an unpaired trailing value is ignored.
        for (int i = 0; i + 1 < xy.Length; i += 2)
            l.Add(new Point(xy[i], xy[i + 1]));
        return l;
    }

    /// <summary>Куски «А» в солнце: левая нога, правая нога, перекладина.</summary>
    private static readonly List<Point> SunLegL = Of(11.5, 9.1, 12.0, 9.1, 12.0, 11.48, 10.85, 14.9, 9.55, 14.9);
    private static readonly List<Point> SunLegR = Of(12.0, 9.1, 12.5, 9.1, 14.45, 14.9, 13.15, 14.9, 12.0, 11.48);
    private static readonly List<Point> SunCross = Of(11.32, 13.5, 12.68, 13.5, 12.38, 12.6, 11.62, 12.6);

    /// <summary>Те же куски, сдвинутые на (4.5, −4.5) — на луну.</summary>
    private static readonly List<Point> MoonLegL = Shift(SunLegL, 4.5, -4.5, 1);
    private static readonly List<Point> MoonLegR = Shift(SunLegR, 4.5, -4.5, 1);
    private static readonly List<Point> MoonCross = Shift(SunCross, 4.5, -4.5, 1);

    /// <summary>
    /// Indexed like the stroke arrays: 0 left leg, 1 right leg, 2 crossbar.
    /// </summary>
    private static readonly List<Point>[] SunPiece = [SunLegL, SunLegR, SunCross];
    private static readonly List<Point>[] MoonPiece = [MoonLegL, MoonLegR, MoonCross];

    /// <summary>Сдвиг точек и масштаб около центра холста (12, 12).</summary>
    private static List<Point> Shift(List<Point>? pts, double dx, double dy, double scale)
    {
        // A null list comes back as null despite the non-null return type.
        if (pts is null)
            return null!;
        // The identity case returns the same list, so results may share storage with the static
        // shapes and must not be changed.
        if (scale == 1 && dx == 0 && dy == 0)
            return pts;
        // Translates first and then scales about (12, 12). For example, (16, 4.6) with scale
        // 0.7222 and no shift becomes about (14.89, 6.66).
        return pts.Select(p => new Point(12 + (p.X + dx - 12) * scale, 12 + (p.Y + dy - 12) * scale)).ToList();
    }

    // ---------- геометрия -------------------------------------------------
    private readonly record struct Stroke(double X1, double Y1, double X2, double Y2);

    /// <summary>Капсула вокруг отрезка ab толщины w как выпуклый полигон.</summary>
    private static List<Point> Capsule(Point a, Point b, double w)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double l = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
        // u runs along the segment and p is perpendicular to it; r is half the width.
        double ux = dx / l, uy = dy / l, px = -uy, py = ux, r = w / 2;
        var pts = new List<Point>();
        const int n = 8;
        // t from −π/2 to π/2 traces the half circle behind a, passing a − r·u at t = 0; the loop
        // at b traces the half circle ahead of b.
        for (int k = 0; k <= n; k++) // полу-окружность у a
        {
            double t = -Math.PI / 2 + Math.PI * k / n;
            pts.Add(new Point(a.X + r * (-ux * Math.Cos(t) + px * Math.Sin(t)),
                              a.Y + r * (-uy * Math.Cos(t) + py * Math.Sin(t))));
        }
        for (int k = 0; k <= n; k++) // полу-окружность у b
        {
            double t = Math.PI / 2 - Math.PI * k / n;
            pts.Add(new Point(b.X + r * (ux * Math.Cos(t) + px * Math.Sin(t)),
                              b.Y + r * (uy * Math.Cos(t) + py * Math.Sin(t))));
        }
        // The hull of the 18 sampled points gives one convex outline with a consistent vertex
        // order.
        return Hull(pts);
    }

    /// <summary>
    /// A regular polygon with steps vertices, starting at angle 0.
    /// </summary>
    private static List<Point> Circle(double cx, double cy, double r, int steps = 40)
    {
        var pts = new List<Point>();
        for (int i = 0; i < steps; i++)
        {
            double t = 2 * Math.PI * i / steps;
            pts.Add(new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
        }
        return pts;
    }

    /// <summary>Серп между двумя кругами как полигон: дуга диска, затем дуга
    /// выреза в обратную сторону.</summary>
    private static List<Point> Crescent(double cx, double cy, double r, double nx, double ny, double nr)
    {
        double dx = nx - cx, dy = ny - cy;
        double d = Math.Sqrt(dx * dx + dy * dy);
        double ux = dx / d, uy = dy / d;
        // a is the distance from the disk centre to the chord through both intersection points,
        // along the centre line; h is half that chord. The clamp keeps the square root defined
        // under rounding.
        double a = (d * d + r * r - nr * nr) / (2 * d);
        double h = Math.Sqrt(Math.Max(0, r * r - a * a));
        var p1 = new Point(cx + a * ux - h * uy, cy + a * uy + h * ux);
        var p2 = new Point(cx + a * ux + h * uy, cy + a * uy - h * ux);
        // The direction pointing away from the cutout centre. Seen from the disk centre it picks
        // the disk arc outside the cutout; seen from the cutout centre it picks the cutout arc
        // inside the disk.
        double internalAntiPhase = Math.Atan2(-uy, -ux);
        var pts = new List<Point>();
        AppendArc(pts, cx, cy, r, Math.Atan2(p1.Y - cy, p1.X - cx), Math.Atan2(p2.Y - cy, p2.X - cx),
            internalAntiPhase);
        // Runs from p2 back to p1, so the two arcs join into one closed outline.
        AppendArc(pts, nx, ny, nr, Math.Atan2(p2.Y - ny, p2.X - nx), Math.Atan2(p1.Y - ny, p1.X - nx),
            internalAntiPhase);
        return pts;
    }

    /// <summary>Дуга от from к to в ту сторону, что проходит через mustContain.</summary>
    private static void AppendArc(List<Point> pts, double cx, double cy, double r,
        double from, double to, double mustContain)
    {
        double span = Norm(to - from);
        // span is the increasing-angle sweep from from to to. If mustContain isn't inside it, the
        // arc goes the other way with a negative sweep of the same endpoints.
        double sweep = Norm(mustContain - from) <= span ? span : span - 2 * Math.PI;
        for (int i = 0; i <= ArcSteps; i++)
        {
            double t = from + sweep * i / ArcSteps;
            var p = new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t));
            // Skips a point equal to the previous one, such as the shared endpoint where the
            // second arc of a crescent begins.
            if (pts.Count > 0 && Math.Abs(pts[^1].X - p.X) < 1e-9 && Math.Abs(pts[^1].Y - p.Y) < 1e-9)
                continue;
            pts.Add(p);
        }
    }

    private static double Norm(double a)
    {
        // C# % keeps the sign of the dividend, so negative angles are shifted up; for example,
        // −π/2 becomes 3π/2.
        a %= 2 * Math.PI;
        return a < 0 ? a + 2 * Math.PI : a;
    }

    /// <summary>
    /// Local progress of one body, clamped to 0..1 before easing. For example, ms = 650 with delay
    /// 500 and duration 500 gives ease(0.3).
    /// </summary>
    private static double Phase(double ms, double delay, double dur, Func<double, double> ease) =>
        ease(Math.Clamp((ms - delay) / dur, 0, 1));

    /// <summary>Сборщик геометрии: GeometryGroup с заливкой Nonzero — тело
    /// добавляется обходом с положительной площадью, вырез — с отрицательной.</summary>
    private sealed class GeometryBuilder
    {
        /// <summary>
        /// Every part goes into one group under Nonzero filling: overlapping bodies stay filled,
        /// and a subtracted part makes a hole only where it lies over a body.
        /// </summary>
        private readonly GeometryGroup _g = new() { FillRule = FillRule.Nonzero };

        /// <summary>
        /// An unfilled frame is always the first child.
        /// </summary>
        public GeometryBuilder() => _g.Children.Add(Frame());

        public void Add(List<Point> poly) => Push(poly, true);
        public void Sub(List<Point> poly) => Push(poly, false);
        public void Circle(double cx, double cy, double r) => Add(ThemeIcons.Circle(cx, cy, r));

        private void Push(List<Point> poly, bool positive)
        {
            // Null or degenerate polygons, such as empty clip results, are silently skipped.
            if (poly is null || poly.Count < 3)
                return;
            // The sign of PolygonMath.Area decides whether to keep the point order or reverse it,
            // so an Add and a Sub always get opposite windings.
            double area = PolygonMath.Area(poly);
            bool alreadyPositive = area >= 0;
            bool wanted = positive ? alreadyPositive : !alreadyPositive;
            _g.Children.Add(Fig(wanted ? poly : poly.AsEnumerable().Reverse().ToList()));
        }

        public Geometry Build() => _g;

        private static PathGeometry Fig(List<Point> pts)
        {
            // Coordinates pass through Sc, which multiplies them by K.
            var f = new PathFigure { StartPoint = Sc(pts[0]), IsClosed = true, IsFilled = true };
            for (int i = 1; i < pts.Count; i++)
                f.Segments.Add(new LineSegment { Point = Sc(pts[i]) });
            var g = new PathGeometry();
            g.Figures.Add(f);
            return g;
        }

        private static Point Sc(Point p) => new Point(p.X * K, p.Y * K);

        /// <summary>Рамка-квадрат 24 без заливки: держит габарит иконки
        /// неизменным на любом кадре.</summary>
        private static Geometry Frame()
        {
            var f = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true, IsFilled = false };
            f.Segments.Add(new LineSegment { Point = new Point(24, 0) });
            f.Segments.Add(new LineSegment { Point = new Point(24, 24) });
            f.Segments.Add(new LineSegment { Point = new Point(0, 24) });
            var g = new PathGeometry();
            g.Figures.Add(f);
            return g;
        }
    }

    /// <summary>
    /// Monotone-chain hull: sort by x then y, build the lower and upper chains, and drop points
    /// that don't turn in the positive direction.
    /// </summary>
    private static List<Point> Hull(List<Point> pts)
    {
        if (pts.Count < 3)
            return pts;
        var sorted = pts.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        var lower = new List<Point>();
        foreach (var p in sorted)
        {
            // Turn ≤ 0 also removes collinear points, so only corner points stay on the hull.
            while (lower.Count >= 2 && Turn(lower[^2], lower[^1], p) <= 0)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        var upper = new List<Point>();
        foreach (var p in sorted.AsEnumerable().Reverse())
        {
            while (upper.Count >= 2 && Turn(upper[^2], upper[^1], p) <= 0)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }
        // The last point of each chain is the first point of the other, so both are dropped before
        // joining.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Cross product of o→a and o→b: positive for a turn in the positive direction, zero for
    /// collinear points.
    /// </summary>
    private static double Turn(Point o, Point a, Point b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
