using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace PribeVo;

/// <summary>Shown while the launcher checks for its own update and signs in.</summary>
public partial class SplashWindow : Window
{
    public SplashWindow() { InitializeComponent(); }

    /// <summary>Text and fraction done (-1: no figure). The update download reports from a worker thread.</summary>
    public void Report(string text, double fraction) => Dispatcher.InvokeAsync(() =>
    {
        SetStatus(text);
        SetProgress(fraction);
    });

    public void SetProgress(double fraction)
    {
        Progress.IsIndeterminate = fraction < 0;
        if (fraction >= 0) Progress.Value = fraction;
    }

    public void SetStatus(string text) => StatusText.Text = text;

    public Task FadeOut()
    {
        var done = new TaskCompletionSource();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
        fade.Completed += (_, _) => { Close(); done.SetResult(); };
        BeginAnimation(OpacityProperty, fade);
        return done.Task;
    }
}
