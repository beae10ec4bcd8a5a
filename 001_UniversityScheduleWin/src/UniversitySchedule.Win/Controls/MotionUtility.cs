/*
 * Drives a single double from its current value to a target, one step per rendered frame. A caller
 * takes a token from Anim.Begin, which cancels any earlier run on the same Anim, and passes it to
 * Motion.Run. Each step goes through Anim.Set, which fires OnChange so the host can apply the
 * value. Easing builds cubic-bezier curves; the Run loop shown here interpolates linearly over
 * elapsed time.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace UniversitySchedule.Win.Controls;

/// <summary>单标量动画：值通过 OnChange 回调驱动宿主属性。新动画自动取消旧的。</summary>
internal sealed class Anim
{
    private System.Threading.CancellationTokenSource? _cts;
    public double Value { get; private set; }
    public Anim(double value) => Value = value;
    public System.Threading.CancellationToken Begin()
    {
        // Cancelling the old source makes a Run still using its token stop after its current
        // frame, leaving Value wherever it reached.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new System.Threading.CancellationTokenSource();
        return _cts.Token;
    }
    public void Set(double v) { Value = v; OnChange?.Invoke(); }
    public Action? OnChange;
}

/// <summary>逐帧插值：结束时精确落到目标（零回跳）。</summary>
internal static class Motion
{
    public static async Task Run(Anim a, double to, int ms, System.Threading.CancellationToken ct)
    {
        var from = a.Value;
        // A zero or negative duration, or a target already reached, snaps immediately and never
        // waits for a frame.
        if (ms <= 0 || Math.Abs(to - from) < 1e-9) { a.Set(to); return; }
        var sw = Stopwatch.StartNew();
        do
        {
            // Progress comes from wall-clock time, not frame count, e.g. 150 ms into a 300 ms run
            // sets from + 0.5·(to − from).
            var u = (double)sw.ElapsedMilliseconds / ms;
            // The last step sets the target exactly, so rounding never leaves the value short.
            if (u >= 1) { a.Set(to); return; }
            a.Set(from + (to - from) * u);
            await Frame(ct);
        }
        while (!ct.IsCancellationRequested);
    }

    /// <summary>WinUI 3 无 OnFrame 事件，借用 CompositionTarget.Rendering（每帧 ~1 次）。</summary>
    private static Task Frame(System.Threading.CancellationToken ct)
    {
        var tcs = new TaskCompletionSource();
        // Cancellation also completes the wait, so a cancelled Run does not hang until the next
        // frame.
        var registration = ct.Register(() => tcs.TrySetResult());
        CompositionTarget.Rendering += OnRender;
        return tcs.Task;

        void OnRender(object? sender, object e)
        {
            // The handler detaches itself, so each wait consumes exactly one Rendering callback.
            CompositionTarget.Rendering -= OnRender;
            registration.Dispose();
            tcs.TrySetResult();
        }
    }
}

internal static class Easing
{
    /// <summary>cubic-bezier 缓动（t∈[0,1] → [0,1]）：牛顿迭代求 x(t)=t 的解。</summary>
    public static Func<double, double> Bezier(double x1, double y1, double x2, double y2) => t =>
    {
        // Inputs outside [0,1] are clamped to the endpoints without iterating.
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        var u = t;
        // Newton's method on x(u) = t, starting at u = t, for at most 8 steps; it stops early on a
        // small error or a near-zero slope to avoid dividing by it.
        for (var i = 0; i < 8; i++)
        {
            var e = Cube(u, x1, x2) - t;
            var d = Slope(u, x1, x2);
            if (Math.Abs(e) < 1e-5 || Math.Abs(d) < 1e-9) break;
            u -= e / d;
        }
        // u is clamped because Newton steps can overshoot [0,1]; with symmetric control points, t
        // = 0.5 gives u = 0.5 on the first check.
        return Cube(Math.Clamp(u, 0, 1), y1, y2);
    };

    private static double Cube(double u, double p1, double p2)
    {
        var a = 1 - u;
        // One coordinate of a cubic bezier whose end points are fixed at 0 and 1, with p1 and p2
        // as the control values.
        return 3 * a * a * u * p1 + 3 * a * u * u * p2 + u * u * u;
    }

    private static double Slope(double u, double p1, double p2)
    {
        var a = 1 - u;
        // The derivative of Cube with respect to u, used as the Newton step's denominator.
        return 3 * a * a * p1 + 6 * a * u * (p2 - p1) + 3 * u * u * (1 - p2);
    }
}
