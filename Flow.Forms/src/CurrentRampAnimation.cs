/*
 * Draws a solid outer circle, an optional dashed circle at half its radius, and a filled circle
 * whose radius is a scale of the outer one. StartAnimation cancels any running animation and then
 * moves that scale linearly to 0 or 1 over the given seconds, requesting a repaint about every 33
 * ms. OnPaintSurface reads the shared animatedCircleScale field on each redraw. A cancelled run
 * leaves the scale where it stopped, and a finished run sets it exactly to the target.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;

using Xamarin.Forms;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using ValbeVel;

namespace Flow.Forms
{
    public class CurrentRampAnimation : SKCanvasView
    {
        readonly SKPaint solidStaticCircle;

        readonly SKPaint dashedStaticCircle;

        readonly SKPaint animatedCircle;

        readonly double padding;

        /// <summary>
        /// Fraction of the outer radius used for the filled circle, written by RunScaleAnimation
        /// and read by OnPaintSurface; at 0 nothing is drawn.
        /// </summary>
        float animatedCircleScale = 0;

        public bool IsInnerCircleVisible { get; set; }

        //INITIALIZATION

        const float frameTime = 1000f / 30;
        /// <summary>
        /// Holds the source for the latest run only, so StartAnimation must cancel it before
        /// replacing it to reach the earlier loop.
        /// </summary>
        CancellationTokenSource animationCancellationTokenSource;

        public CurrentRampAnimation()
        {
            var scalingFactor = Device.info.ScalingFactor;
            // The inset keeps the outer stroke from being clipped at the edges; a scaling factor
            // of 2 gives 6 pixels.
            padding = 3 * scalingFactor;

            solidStaticCircle = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(Theme.FlowGreenLightColor),
                StrokeWidth = (float)(1 * scalingFactor),
                IsAntialias = true
            };

            dashedStaticCircle = new SKPaint()
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColor.Parse(Theme.FlowGreenLightColor),
                StrokeWidth = (float)(1 * scalingFactor),
                PathEffect = SKPathEffect.CreateDash(new float[] {
                    (float)(5 * scalingFactor),
                    (float)(3 * scalingFactor)
                }, 1),
                IsAntialias = true,
            };

            animatedCircle = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse(Theme.FlowYellowLightColor),
                StrokeWidth = (float)(1 * scalingFactor),
                IsAntialias = true
            };

            PaintSurface += OnPaintSurface;
        }

        void OnPaintSurface(object sender, SKPaintSurfaceEventArgs eventArgs)
        {
            var surface = eventArgs.Surface;
            var canvas = surface.Canvas;
            var info = eventArgs.Info;

            // For a 200 by 300 surface with 6 pixels of padding, the radius is 200 / 2 - 6 = 94.
            float maximalCircleRadius = (float)(System.Math.Min(info.Height, info.Width) / 2f - padding);

            void DrawStaticCircles()
            {
                canvas.DrawCircle(info.Width / 2f, info.Height / 2f, maximalCircleRadius, solidStaticCircle);
                if (IsInnerCircleVisible)
                {
                    canvas.DrawCircle(info.Width / 2f, info.Height / 2f, 0.5f * maximalCircleRadius, dashedStaticCircle);
                }
            }

            void DrawAnimatedCircle()
            {
                // Skipping zero and negative scales avoids drawing a degenerate or inverted
                // circle.
                if (animatedCircleScale > 0)
                {
                    float animatedCircleRadius = maximalCircleRadius * animatedCircleScale;
                    canvas.DrawCircle(info.Width / 2f, info.Height / 2f, animatedCircleRadius, animatedCircle);
                }
            }

            // Clearing first removes the previous frame's larger or smaller filled circle.
            canvas.Clear();
            DrawStaticCircles();
            DrawAnimatedCircle();
        }

        public async Task StartAnimation(double animationDuration, bool isScalingUp, float startScale)
        {
            // Stopping the earlier run first keeps two loops from writing animatedCircleScale at
            // the same time.
            StopAnimation();

            float targetScale = isScalingUp ? 1 : 0;
            animationCancellationTokenSource = new CancellationTokenSource();
            await RunScaleAnimation(animationDuration, startScale, targetScale, animationCancellationTokenSource.Token);
        }

        public void StopAnimation()
        {
            if (animationCancellationTokenSource != null)
            {
                animationCancellationTokenSource.Cancel();
            }
        }

        async Task RunScaleAnimation(double animationDuration, float startScale, float targetScale, CancellationToken cancellationToken)
        {
            // A duration of 0 or less skips the loop, and the scale jumps straight to the target.
            double durationInMilliseconds = animationDuration * 1000;
            float scaleChange = targetScale - startScale;

            bool wasCancelled = false;

            animatedCircleScale = startScale;

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            while (stopwatch.ElapsedMilliseconds < durationInMilliseconds)
            {
                double partOfTheAnimationDone = stopwatch.ElapsedMilliseconds / durationInMilliseconds;
                // With 2 seconds, start 0.2 and target 1, at 500 ms the scale is 0.25 * 0.8 + 0.2
                // = 0.4.
                animatedCircleScale = (float)(partOfTheAnimationDone * scaleChange) + startScale;
                InvalidateSurface();

                try
                {
                    // Cancellation makes the delay throw TaskCanceledException, and the exception
                    // is swallowed so that the check below ends the loop.
                    await Task.Delay(TimeSpan.FromMilliseconds(frameTime), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    //silent catch
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    wasCancelled = true;
                    break;
                }
            }

            stopwatch.Stop();

            // The last frame usually falls short of the end, so a completed run snaps to the exact
            // target.
            if (!wasCancelled)
            {
                animatedCircleScale = targetScale;
                InvalidateSurface();
            }
        }
    }
}
