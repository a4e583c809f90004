/*
 * Moves one float toward a target on a WinForms timer, which ticks on the UI thread, and
 * invalidates the owner after each step so that its paint code can read Value. Each step covers a
 * fixed fraction of the remaining distance.
 */
using System;
using System.Windows.Forms;

namespace ExcelSplitter.Controls;

/// <summary>
/// 简单缓动：每 16 ms 让 Value 向目标靠近剩余距离的 speed 倍并重绘 owner，到达后停表。
/// 例如 speed 0.3 时约 12 帧（0.2 s）走完。
/// </summary>
public sealed class Tween : IDisposable
{
    private readonly Control _owner;
    private readonly float _speed;
    private readonly Timer _timer = new Timer { Interval = 16 };
    private float _target;

    public float Value { get; private set; }

    public Tween(Control owner, float initial, float speed)
    {
        _owner = owner;
        _speed = speed;
        Value = _target = initial;
        _timer.Tick += Step;
    }

    public void To(float target)
    {
        _target = target;
        // Nothing is started when Value already equals the target, so a repeated To with the same
        // value costs no ticks.
        if (Value != target) _timer.Start();
    }

    private void Step(object sender, EventArgs e)
    {
        // Stops the timer when the owner has been disposed, so no further steps run against it.
        if (_owner.IsDisposed) { _timer.Stop(); return; }
        Value += (_target - Value) * _speed;
        // Under 0.01 away, Value snaps to the target and the timer stops; without this snap the
        // fractional steps would keep ticking.
        if (Math.Abs(_target - Value) < 0.01f) { Value = _target; _timer.Stop(); }
        _owner.Invalidate();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
