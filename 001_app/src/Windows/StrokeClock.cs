/*
 * Wraps a `DispatcherQueue` timer that calls the tick action about every 16 ms. `Start` creates a
 * timer only when none exists, and `Stop` discards it, so `IsRunning` simply reports whether a
 * timer is present.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.Drawing;

namespace Taltenor.App.Windows;

/// <summary>
/// A repeating dispatcher timer that calls its tick between Start and Stop only.
/// </summary>
sealed class StrokeClock
{
  public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(16);

  public StrokeClock(Action tick) => _tick = tick;

  public bool IsRunning => _timer is not null;

  public void Start()
  {
    if (_timer is not null) return;
    // `Start` must run on a thread that has a dispatcher queue, such as the UI thread.
    _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
    _timer.Interval = Interval;
    _timer.IsRepeating = true;
    _timer.Tick += (_, _) => _tick();
    _timer.Start();
  }

  public void Stop()
  {
    _timer?.Stop();
    _timer = null;
  }

  readonly Action _tick;
  DispatcherQueueTimer? _timer;
}
