using System.Windows.Media.Animation;

namespace DynamicIsland.Services;

/// <summary>
/// A damped harmonic oscillator: pull towards a target through a simulated spring and
/// the value reaches it, overshooting slightly, the way a thing weighing something does.
/// Given a new target mid-flight, it keeps the velocity it already has.
/// </summary>
public sealed class Spring
{
    public Spring(double value) { Value = Target = value; }

    /// <summary>Where the value is now, and where it is heading.</summary>
    public double Value;
    public double Velocity;
    public double Target;

    // Fields, so a caller can make the motion snappier or softer.
    public double Stiffness = 300, Damping = 26;

    /// <summary>True once the value has effectively reached its target at rest.</summary>
    public bool IsSettled => Math.Abs(Target - Value) < 0.15 && Math.Abs(Velocity) < 0.5;

    /// <summary>Advances the spring by <paramref name="dt"/> seconds, in sub-steps of at most 4 ms.</summary>
    public void Step(double dt)
    {
        // For example, dt = 1/60 s gives 5 sub-steps of about 3.3 ms. A dt of 0 still runs one
        // step, with h = 0.
        int sub = Math.Max(1, (int)Math.Ceiling(dt / 0.004));
        double h = dt / sub;
        for (int i = 0; i < sub; i++)
        {
            double accel = Stiffness * (Target - Value) - Damping * Velocity;
            // Velocity is updated first and position then uses the new velocity. That order keeps
            // the stiff spring stable at these step sizes.
            Velocity += accel * h;
            Value    += Velocity * h;
        }
        // Snapping once settled stops endless tiny steps near the target, and lets IsSettled
        // report true from then on.
        if (IsSettled) { Value = Target; Velocity = 0; }
    }

    /// <summary>Jumps straight to <paramref name="value"/>, at rest.</summary>
    public void Snap(double value)
    {
        Value = Target = value;
        Velocity = 0;
    }
}

/// <summary>
/// The same kind of spring as an easing function for WPF animations: an underdamped step
/// response that overshoots and settles, landing exactly on 1 at the end.
/// </summary>
public sealed class SpringEase : EasingFunctionBase
{
    const double NaturalFrequency = 11;

    /// <summary>Below 1 it overshoots; the lower, the bouncier.</summary>
    public double DampingRatio { get; set; } = 0.72;

    public SpringEase()
    {
        EasingMode = EasingMode.EaseIn;
    }

    protected override double EaseInCore(double t)
    {
        // Clamping keeps √(1 − ζ²) above zero, because the formula divides by the damped
        // frequency.
        double zeta = Math.Clamp(DampingRatio, 0.05, 0.99);
        double damped = NaturalFrequency * Math.Sqrt(1 - zeta * zeta);
        double value = 1 - Math.Exp(-zeta * NaturalFrequency * t)
            * (Math.Cos(damped * t) + zeta * NaturalFrequency / damped * Math.Sin(damped * t));
        // At t = 1 the response is close to 1 but not exactly 1, since e^(−0.72·11) ≈ 0.0004
        // remains. Forcing it to 1 makes the animation end on its target.
        return t >= 1 ? 1 : value;
    }

    /// <summary>
    /// Freezable requires this override so that clones and frozen copies are a SpringEase.
    /// </summary>
    protected override System.Windows.Freezable CreateInstanceCore() => new SpringEase();
}
