using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DrabeRel.App.Views;

/// <summary>
/// Animated circular gauge for the 0-100 score, drawn procedurally.
/// Two states: a ring showing the sweep of the current value, and a short arc
/// that spins while a scan is running. Bound via the Value dependency property
/// so scans can animate toward their result.
/// </summary>
public sealed class ScoreGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(ScoreGauge),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, e) => ((ScoreGauge)d).ValueChanged?.Invoke((double)e.NewValue)));

    private static readonly DependencyProperty SpinProperty =
        DependencyProperty.Register(
            "Spin", typeof(double), typeof(ScoreGauge),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    private bool _scanning;

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public event Action<double>? ValueChanged;

    /// <summary>Stroke thickness of the ring.</summary>
    public double Thickness { get; set; } = 18;

    public bool IsScanning
    {
        get => _scanning;
        set
        {
            _scanning = value;
            if (value)
            {
                // Repeats 0 to 360 every 1.1 s forever; OnRender reads Spin as the arc's start
                // angle, and AffectsRender redraws each tick.
                BeginAnimation(SpinProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.1))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });
            }
            else
            {
                // Passing null removes the running animation so Spin stops changing; the scanning
                // branch is no longer drawn once _scanning is false.
                BeginAnimation(SpinProperty, null);
            }

            InvalidateVisual();
        }
    }

    /// <summary>Animate the drawn value toward <paramref name="value"/>.</summary>
    public void AnimateTo(double value)
    {
        // Starts from the current Value, so a call mid-animation continues from the shown
        // position; ValueChanged fires on every frame, not only at the end.
        BeginAnimation(ValueProperty, new DoubleAnimation(Value, value, TimeSpan.FromMilliseconds(1100))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    protected override void OnRender(DrawingContext dc)
    {
        var side = Math.Min(ActualWidth, ActualHeight);
        // Too small to fit the ring: at or below twice the thickness the radius would be half the
        // thickness or less, so nothing is drawn.
        if (side <= Thickness * 2)
        {
            return;
        }

        // Inset by half the stroke so the pen stays inside the element, e.g. side 200 and
        // thickness 18 give radius 91.
        var radius = (side - Thickness) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);

        // Track.
        var trackBrush = TryFindResource("GaugeTrackBrush") as Brush ?? Brushes.DimGray;
        dc.DrawEllipse(null, new Pen(trackBrush, Thickness), center, radius, radius);

        // Value arc (theme's ScoreGradientBrush if available).
        var gradient = TryFindResource("ScoreGradientBrush") as LinearGradientBrush;
        // A copy with absolute points from bottom-left to top-right of the ring, so the gradient
        // follows the circle rather than the arc's own bounds.
        Brush fill = gradient is not null
            ? new LinearGradientBrush(gradient.GradientStops.Clone(),
                new Point(center.X - radius, center.Y + radius),
                new Point(center.X + radius, center.Y - radius))
            {
                MappingMode = BrushMappingMode.Absolute,
            }
            : Brushes.Teal;

        var pen = new Pen(fill, Thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };

        if (_scanning)
        {
            // Sweeping partial arc, spun by the Spin animation.
            var start = (double)GetValue(SpinProperty);
            DrawArc(dc, pen, center, radius, start, 80);
            return;
        }

        // Near-zero values draw no arc, since round caps would still show a dot.
        if (Value <= 0.1)
        {
            return;
        }

        // Clamped to 0–100 and scaled, e.g. 75 gives a 270° sweep.
        var sweep = 360.0 * Math.Clamp(Value, 0, 100) / 100.0;
        DrawArc(dc, pen, center, radius, 0, sweep);
    }

    /// <summary>
    /// Draw a clockwise arc from <paramref name="start"/> degrees (0 = top) over
    /// <paramref name="sweep"/> degrees, built from a round ArcSegment; a full
    /// circle is drawn as a plain ellipse.
    /// </summary>
    private static void DrawArc(DrawingContext dc, Pen pen, Point center, double radius, double start, double sweep)
    {
        // A start and end point that coincide make an empty ArcSegment, so a near-full sweep is
        // drawn as a plain ellipse instead.
        if (sweep >= 359.9)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        Point At(double degrees)
        {
            var rad = degrees * Math.PI / 180.0;
            // Sine for x and minus cosine for y put 0° at the top and grow clockwise on screen,
            // e.g. 90° lands at the right.
            return new Point(center.X + radius * Math.Sin(rad), center.Y - radius * Math.Cos(rad));
        }

        var figure = new PathFigure
        {
            StartPoint = At(start),
            IsClosed = false,
            IsFilled = false,
        };
        figure.Segments.Add(new ArcSegment(
            At(start + sweep),
            new Size(radius, radius),
            0,
            isLargeArc: sweep > 180,
            SweepDirection.Clockwise,
            isStroked: true));

        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
}
