/*
 * Eases animations along a damped spring's step response, scaling progress onto spring time up to
 * a cutoff and dividing by the response at that cutoff so the curve ends at 1.
 */
using System;
using Avalonia.Animation.Easings;

namespace WelnoZa.UI.Views;

public sealed class InterpolatingSpringEasing : Easing
{
    private readonly double _stiffness;
    private readonly double _damping;
    private readonly double _tEnd;
    private readonly double _endVal;
    private readonly double _w0;
    private readonly double _zeta;
    private readonly double _wd;

    public InterpolatingSpringEasing(double stiffness = 5.0, double damping = 3.0, double tEnd = 5.05)
    {
        _stiffness = stiffness;
        _damping = damping;
        _tEnd = tEnd;
        _w0 = Math.Sqrt(_stiffness);
        _zeta = _damping / (2.0 * _w0);
        // The 1e-6 floor keeps the square root defined when damping reaches or exceeds critical
        // (zeta at least 1).
        _wd = _w0 * Math.Sqrt(Math.Max(1e-6, 1.0 - _zeta * _zeta));
        _endVal = EvaluateRaw(_tEnd);
    }

    private double EvaluateRaw(double t)
    {
        return 1.0 - Math.Exp(-_zeta * _w0 * t) * (Math.Cos(_wd * t) + (_zeta * _w0 / _wd) * Math.Sin(_wd * t));
    }

    public override double Ease(double progress)
    {
        if (progress <= 0) return 0.0;
        if (progress >= 1) return 1.0;
        // Mid-range results can exceed 1, since an underdamped spring overshoots before settling.
        return EvaluateRaw(progress * _tEnd) / _endVal;
    }
}
