/*
 * Builds a small hint window in code. The window is fixed-size, always on top and centered on the
 * primary display's work area, and it has three buttons that each map to a WidgetCloseHintChoice.
 * Callers await Result. A button click completes Result with that button's choice and closes the
 * window, while the Closed handler completes it for any other way of closing. Both paths use
 * TrySetResult, so whichever outcome comes first wins.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using UniversitySchedule.Win;

namespace UniversitySchedule.Win.Dialogs;

/// <summary>Visual choice results for the widget close hint dialog.</summary>
public enum WidgetCloseHintChoice { Cancel = 0, Understand = 1, NeverAgain = 2 }

/// <summary>
/// 用户关掉任务栏挂件后弹出的小窗：说明挂件只是本节暂时隐藏，托盘菜单可以再显示。
/// Result 在用户点按钮或关窗时完成；直接关窗算「知道了」。
/// </summary>
public sealed class WidgetCloseHintWindow : Window
{
    /// <summary>
    /// Completes at most once, because later TrySetResult calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<WidgetCloseHintChoice> _result = new();

    public Task<WidgetCloseHintChoice> Result => _result.Task;

    public WidgetCloseHintWindow()
    {
        Title = "大学课程表";
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        if (File.Exists(icon)) header.Children.Add(new Image { Source = new BitmapImage(new Uri(icon)), Width = 24, Height = 24 });
        header.Children.Add(new TextBlock { Text = "挂件已暂时隐藏", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Buttons are added left to right in this order inside a right-aligned panel, so the
        // Understand button ends up rightmost.
        foreach (var (text, choice) in new[] { ("撤销", WidgetCloseHintChoice.Cancel), ("不再提示", WidgetCloseHintChoice.NeverAgain), ("知道了", WidgetCloseHintChoice.Understand) })
        {
            var button = new Button { Content = text, MinWidth = 88 };
            // Only the Understand button gets the accent style.
            if (choice == WidgetCloseHintChoice.Understand) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            button.Click += (_, _) => Choose(choice);
            buttons.Children.Add(button);
        }

        Content = new StackPanel
        {
            Padding = new Thickness(24),
            Spacing = 14,
            Children =
            {
                header,
                new TextBlock
                {
                    Text = "这节课不会再显示挂件，到下一节课会自动出现。想提前找回，可以在托盘图标的右键菜单里点「显示挂件」。",
                    TextWrapping = TextWrapping.Wrap,
                },
                buttons,
            },
        };
        SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
        var work = Microsoft.UI.Windowing.DisplayArea.Primary.WorkArea;
        var dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)); // MoveAndResize 用物理像素：按 DPI 放大
        // Example: at 144 DPI the size becomes 690 by 345 physical pixels. If the DPI call returns
        // 0, the unscaled 460 by 230 is used.
        var (w, h) = dpi > 0 ? ((int)(460 * dpi / 96.0), (int)(230 * dpi / 96.0)) : (460, 230);
        // Centers the window by offsetting from the work area's origin by half of the leftover
        // space on each axis.
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h));
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }
        Closed += (_, _) => _result.TrySetResult(WidgetCloseHintChoice.Understand);
    }

    /// <summary>
    /// Sets the result before Close, so the Understand fallback in the Closed handler finds the
    /// task already completed.
    /// </summary>
    private void Choose(WidgetCloseHintChoice choice)
    {
        _result.TrySetResult(choice);
        Close();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
