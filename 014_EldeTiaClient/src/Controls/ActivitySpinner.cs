/*
 * Draws a ring of eight wedges in the Foreground colour, with opacity falling off clockwise from
 * the top wedge. Render sizes the ring from the control's bounds and calls DrawArcSegment once per
 * wedge. DrawArcSegment builds each wedge as a closed outer-arc, line, inner-arc path and fills
 * it. Each pass draws from the current bounds and Foreground only.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using Brushes = Avalonia.Media.Brushes;
using Color = Avalonia.Media.Color;

namespace EldeTia.Client.Controls;

/// <summary>
/// A spinner: 8 wedge segments arranged in a circle. Foreground sets the fully-lit
/// colour; trailing wedges fade to 25% to give the appearance of rotation.
/// </summary>
public class ActivitySpinner : Control
{
    /// <summary>
    /// Adds this control as an owner of TextBlock's existing Foreground property instead of
    /// registering a new one.
    /// </summary>
    public static readonly StyledProperty<IBrush> ForegroundProperty =
        TextBlock.ForegroundProperty.AddOwner<ActivitySpinner>();

    public IBrush Foreground
    {
        get => GetValue( ForegroundProperty );
        set => SetValue( ForegroundProperty, value );
    }

    private const int SegmentCount = 8;
    /// <summary>
    /// Each wedge takes 360 / 8 = 45 degrees; subtracting this gap leaves a 39-degree sweep.
    /// </summary>
    private const double GapDegrees    = 6.0;

    public override void Render( DrawingContext context )
    {
        // The smaller side sets the ring size so the ring fits inside non-square bounds; zero or
        // negative sizes draw nothing.
        double size = Math.Min( Bounds.Width, Bounds.Height );
        if( size <= 0 )
            return;

        var centre = new Point( Bounds.Width / 2.0, Bounds.Height / 2.0 );
        double outerR = size / 2.0;
        // The inner edge sits at 55% of the outer radius, so a 40-pixel control gives radii of 20
        // and 11.
        double innerR = outerR * 0.55;
        double segArc = 360.0 / SegmentCount;
        double sweep  = segArc - GapDegrees;

        // Extract the base colour from the Foreground brush; fall back to white.
        Color baseColor = Colors.White;
        // Gradient brushes, other non-solid brushes and null all fall back to white.
        if( Foreground is ISolidColorBrush scb )
            baseColor = scb.Color;

        for( int i = 0; i < SegmentCount; i++ )
        {
            // Leading segment fully bright; each subsequent one fades towards 25%.
            double t     = 1.0 - (i / (double)SegmentCount) * 0.75;
            // Only alpha is scaled: with opaque 255, wedge 4 gets t = 0.625 and alpha 159, and
            // wedge 7 gets t = 0.34375.
            Color  color = Color.FromArgb( (byte)( baseColor.A * t ), baseColor.R, baseColor.G, baseColor.B );

            // Subtracting 90 degrees starts wedge 0 at the top, because angle 0 points right and
            // angles grow clockwise with Y pointing down.
            double startAngle = i * segArc - 90.0;
            DrawArcSegment( context, centre, outerR, innerR, startAngle, sweep, new SolidColorBrush( color ));
        }
    }

    private static void DrawArcSegment(DrawingContext ctx, Point centre,
                                       double outerR, double innerR,
                                       double startDeg, double sweepDeg,
                                       IBrush fill)
    {
        double startRad = startDeg * Math.PI / 180.0;
        double endRad   = ( startDeg + sweepDeg ) * Math.PI / 180.0;
        // The large-arc flag is set only for sweeps over 180 degrees, so it stays false for
        // 39-degree wedges.
        bool   large    = sweepDeg > 180;

        // p0 and p1 are the outer start and end points, and p2 and p3 are the inner end and start
        // points.
        var p0 = new Point( centre.X + outerR * Math.Cos( startRad ), centre.Y + outerR * Math.Sin( startRad ));
        var p1 = new Point( centre.X + outerR * Math.Cos( endRad   ), centre.Y + outerR * Math.Sin( endRad   ));
        var p2 = new Point( centre.X + innerR * Math.Cos( endRad   ), centre.Y + innerR * Math.Sin( endRad   ));
        var p3 = new Point( centre.X + innerR * Math.Cos( startRad ), centre.Y + innerR * Math.Sin( startRad ));

        var outerRadius = new Size( outerR, outerR );
        var innerRadius = new Size( innerR, innerR );

        var geometry = new StreamGeometry();
        using( var gc = geometry.Open() )
        {
            gc.BeginFigure( p0, true );
            gc.ArcTo( p1, outerRadius, 0, large, SweepDirection.Clockwise );
            gc.LineTo( p2 );
            // The inner arc runs counter-clockwise back to the start angle, which closes the band
            // between the two radii.
            gc.ArcTo( p3, innerRadius, 0, large, SweepDirection.CounterClockwise );
            gc.EndFigure( true );
        }

        // Passing a null pen fills the wedge with no outline.
        ctx.DrawGeometry( fill, pen: null, geometry );
    }
}
