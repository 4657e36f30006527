/*
 * Draws a vertical list of session steps on a Skia canvas: one filled circle per activity, spaced
 * a fixed distance apart, with the activity title to its right and a line joining the circles. The
 * constructor scales the distance and radius by the device scaling factor, builds every paint once
 * and sets HeightRequest from the activity count and font metrics. OnPaintSurface then reads those
 * values on each redraw. Circles sit at the left edge or at the horizontal center, depending on
 * drawInCenter.
 */
using System.Collections.Generic;
using ValbeVel;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Flow.Forms.Views
{
    public class SessionStepsIndicator : SKCanvasView
    {
        readonly SKPaint linePaint;
        /// <summary>
        /// Titles of started activities always use the bold typeface. Not-started titles use bold
        /// only when isTextBold is passed.
        /// </summary>
        readonly SKPaint startedActivityTextPaint;
        readonly SKPaint notStartedActivityTextPaint;
        readonly SKPaint circlePaint;

        readonly bool drawInCenter;

        readonly IList<ActivityModel> sessionActivities;

        int ActivitiesCount { get; }

        float StepsIndicatorCirclesDistance { get; }

        float StepIndicatorCircleRadius { get; }

        float CircleStartingCoordinateY { get; set; }

        /// <summary>
        /// Set inside the drawing loop and read after it for the connecting line, so the line
        /// shares the circles' x.
        /// </summary>
        float coordinateX;

        public SessionStepsIndicator(IList<ActivityModel> sessionActivities, int stepsIndicatorCirclesDistance, int stepIndicatorCircleRadius, SKColor color,
            int textSize, bool isTextBold = false, bool drawInCenter = false)
        {
            this.sessionActivities = sessionActivities;
            this.drawInCenter = drawInCenter;
            ActivitiesCount = sessionActivities.Count;
            // Converts to canvas pixels. A distance of 20 at scaling factor 2 becomes 40.
            StepsIndicatorCirclesDistance = (float)(stepsIndicatorCirclesDistance * Device.info.ScalingFactor);
            StepIndicatorCircleRadius = (float)(stepIndicatorCircleRadius * Device.info.ScalingFactor);
            linePaint = new SKPaint
            {
                Style = SKPaintStyle.StrokeAndFill,
                Color = color,
                StrokeWidth = StepIndicatorCircleRadius * 0.3f,
                IsAntialias = true
            };
          
            startedActivityTextPaint = new SKPaint
            {
                Color = color,
                TextSize = (float)(textSize * Device.info.ScalingFactor),
                Typeface = GetCharacterTypeFace(true),
                IsAntialias = true
            };

            notStartedActivityTextPaint = new SKPaint
            {
                Color = color,
                TextSize = (float)(textSize * Device.info.ScalingFactor),
                Typeface = GetCharacterTypeFace(isTextBold),
                IsAntialias = true
            };

            circlePaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = color,
                StrokeWidth = 1f,
                IsAntialias = true
            };

            // Takes the deeper descent of the two text paints so the last title's descenders fit
            // in the requested height.
            var fontToUseForHeight = GetMax(startedActivityTextPaint.FontMetrics.Bottom, notStartedActivityTextPaint.FontMetrics.Bottom);
            // Keeps the first circle and its title below the top edge by starting at the larger of
            // the radius and half the cap height.
            CircleStartingCoordinateY = GetMax(startedActivityTextPaint.FontMetrics.CapHeight / 2, StepIndicatorCircleRadius);
            // The distance term uses the unscaled argument while CircleStartingCoordinateY and the
            // font's bottom are divided back by the scaling factor, so the whole request is in
            // device-independent units; with one activity only the padding term is left.
            HeightRequest = ((stepsIndicatorCirclesDistance * (ActivitiesCount - 1)) +
                             (CircleStartingCoordinateY * 4 + fontToUseForHeight) / Device.info.ScalingFactor);
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            var info = e.Info;
            canvas.Clear();

            for (var i = 0; i < ActivitiesCount; i++)
            {
                coordinateX = drawInCenter ? info.Width / 2f : StepIndicatorCircleRadius;

                float x = coordinateX;
                float y = CircleStartingCoordinateY;
                var activity = sessionActivities[i];
                float texty;
                if (activity.Started)
                {
                    // With distance 40, radius 10 and starting Y 10, step i=2 is centered at y =
                    // 10 + 80 + 10 = 100.
                    y += (StepsIndicatorCirclesDistance * i) + StepIndicatorCircleRadius;
                    // Adding half the cap height puts the title's baseline so its capitals center
                    // on the circle.
                    texty = y + startedActivityTextPaint.FontMetrics.CapHeight / 2;
                }
                else
                {
                    y += (StepsIndicatorCirclesDistance * i) + StepIndicatorCircleRadius;
                    texty = y + notStartedActivityTextPaint.FontMetrics.CapHeight / 2;
                }
                canvas.DrawCircle(x, y, StepIndicatorCircleRadius, circlePaint);
                // The title starts two radii right of the circle's center, which is one radius
                // past its right edge.
                canvas.DrawText(activity.Title, coordinateX + 2 * StepIndicatorCircleRadius, texty, activity.Started ? startedActivityTextPaint : notStartedActivityTextPaint);
            }

            // The line spans (ActivitiesCount - 1) distances from the starting Y. For 3 steps at
            // distance 40 from 10, it runs from 10 to 90.
            canvas.DrawLine(
                coordinateX,
                CircleStartingCoordinateY,
                coordinateX,
                (StepsIndicatorCirclesDistance * (ActivitiesCount - 1)) + CircleStartingCoordinateY,
                linePaint);
        }

        static float GetMax(float first, float second)
        {
            // On a tie the second argument is returned.
            return first > second ? first : second;
        }

        static SKTypeface GetCharacterTypeFace(bool isBold)
        {
            // The typeface comes from the platform implementation registered with
            // DependencyService, and the bold flag is passed through.
            return DependencyService.Get<CustomRenderer.IAssetHelper>().GetSkiaTypefaceFromAssetFont(isBold);
        }
    }
}
