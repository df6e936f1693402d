using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GoodRDP;

/// <summary>
/// Short messages stacked in a window's bottom-right corner; each goes away by itself.
/// </summary>
public sealed class ToastHost : StackPanel
{
    public ToastHost()
    {
        Spacing = 8;
        MaxWidth = 420;
        Margin = new Thickness(16);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
    }

    public void Show(bool ok, string text)
    {
        var bar = new InfoBar { Severity = ok ? InfoBarSeverity.Success : InfoBarSeverity.Error, Message = text, IsOpen = true };
        bar.Closed += (_, _) => Children.Remove(bar);
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(4);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { timer.Stop(); Children.Remove(bar); };
        Children.Add(bar);
        timer.Start();
    }
}
