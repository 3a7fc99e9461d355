/*
 * Draws a two-thumb colour-temperature range slider and turns horizontal drags into a pair of
 * mired values on the bound CTSliderView. Track geometry and the pixel-to-value scale are computed
 * lazily in OnDraw and recomputed after a size change. Thumb positions are rebuilt from
 * RangeValues whenever the element reports a new value or the view resizes. During a drag,
 * OnTouchEvent moves the grabbed thumb, converts both thumb positions back to values and pushes
 * them to the element. The left thumb carries the higher value (400 at the left stop) and the
 * right thumb the lower one (100 at the right stop).
 */
using System;
using System.Drawing;
using Android.Content;
using Android.Graphics;
using Android.Views;
using SceneSet.PlatformHelpers;
using SceneSet.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SceneSet.CTSliderView), typeof(SceneSet.Droid.CTSliderViewRenderer))]
namespace SceneSet.Droid
{
    /// <summary>
    /// Renderer state is shared between OnDraw, which lays out the track and places the thumbs, and
    /// OnTouchEvent, which moves them.
    /// </summary>
    class CTSliderViewRenderer : ViewRenderer
    {
        /// <summary>
        /// One Paint is reused for the track and the thumbs; OnDraw swaps its shader between the
        /// two.
        /// </summary>
        Paint paint = new Paint();
        /// <summary>
        /// Rebuilt on every layout recalculation because its end points are the track stops.
        /// </summary>
        LinearGradient gradient;
        const int InvalidPointerId = -1;

        /// <summary>
        /// Cached from Element in OnDraw, so it stays null until the first draw and OnTouchEvent
        /// ignores touches before then.
        /// </summary>
        CTSliderView cTSliderView;

        /// <summary>
        /// Gradient stop offsets, one per colour, filled evenly from 0 to 1 in the constructor.
        /// </summary>
        float[] positions;
        int[] colors;

        /// <summary>
        /// The pointer that started the current drag; Move events are read only for this pointer.
        /// </summary>
        int activePointerId = InvalidPointerId;

        /// <summary>
        /// Thumb radius and also the horizontal inset of the track, so a thumb centred on a stop
        /// stays inside the view.
        /// </summary>
        float radius;
        float xTouch;
        float yTouch;
        float leftStop;
        float rightStop;
        float verticalCenter;
        float topOfSlider;
        float botOfSlider;

        /// <summary>
        /// Starts true so the first OnDraw computes geometry; OnSizeChanged sets it again.
        /// </summary>
        bool reCalculatePos = true;

        /// <summary>
        /// Which thumb is being dragged; it is also drawn at double radius while active.
        /// </summary>
        ActiveControl activeControl;

        /// <summary>
        /// Left thumb (high value) and right thumb (low value); both sit on the vertical centre and
        /// only X changes.
        /// </summary>
        Android.Graphics.PointF maxMiredPos;
        Android.Graphics.PointF minMiredPos;

        /// <summary>
        /// Pixel width of the track between the two stops.
        /// </summary>
        float sliderRange;
        /// <summary>
        /// Scales the normalised 0–100 slider position to a 0–300 mired span above MIRED_MINIMUM.
        /// </summary>
        float miredMultiple = 3.0f;
        /// <summary>
        /// Converts pixels into the normalised 0–100 position; 100 / sliderRange.
        /// </summary>
        float sliderMultiple;

        /// <summary>
        /// Used both as the lowest value and as the width (100) of the normalised slider scale.
        /// </summary>
        const float MIRED_MINIMUM = 100f;
        const float MIRED_RANGE = 300f;

        /// <summary>
        /// Set when thumb positions must be re-derived from RangeValues on the next draw. It starts
        /// false, so until OnSizeChanged or a RangeValues change sets it, the thumbs stay at the
        /// stops placed by the layout step.
        /// </summary>
        bool externalUpdate = false;

        public CTSliderViewRenderer(Context context) : base(context)
        {
            // Android view groups skip OnDraw by default; this makes the renderer draw itself.
            SetWillNotDraw(false);

            colors = new int[] { 
                new Xamarin.Forms.Color(1, 170 / 255.0, 18 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(1, 180 / 255.0, 43 / 255.0).ToAndroid(), 
                new Xamarin.Forms.Color(1, 193 / 255.0, 76 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(1, 209 / 255.0, 123 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(248 / 255.0, 222 / 255.0, 162 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(226 / 255.0, 232 / 255.0, 216 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(201 / 255.0, 230 / 255.0, 240 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(189 / 255.0, 228 / 255.0, 249 / 255.0).ToAndroid(),
                new Xamarin.Forms.Color(156 / 255.0, 220 / 255.0, 1.0).ToAndroid(),
                new Xamarin.Forms.Color(127 / 255.0, 210 / 255.0, 1.0).ToAndroid() };

            // With 10 colours the step is 1/9, giving stops 0, 0.111, … 1.0.
            positions = new float[colors.Length];

            var leftMultiplier = 1f / (colors.Length - 1);

            for (var i = 0; i < colors.Length; i++)
            {
                positions[i] = leftMultiplier * i;
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // A new value only flags the thumbs for repositioning; the conversion runs in OnDraw
            // after geometry exists.
            if (e.PropertyName == CTSliderView.RangeValuesProperty.PropertyName)
            {
                externalUpdate = true;
                Invalidate();
                return;
            }

            // Redraw so the thumbs are shown or hidden to match the enabled state.
            if ((e.PropertyName == Xamarin.Forms.VisualElement.IsEnabledProperty.PropertyName))
            {
                Invalidate();
            }
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            // Both flags are needed: the recalculation creates fresh thumb points at the stops,
            // and externalUpdate moves them back to the current values.
            reCalculatePos = true;
            externalUpdate = true;
        }

        protected override void OnDraw(Canvas canvas)
        {
            cTSliderView = (CTSliderView)Element;

            base.OnDraw(canvas);

            paint.AntiAlias = true;

            // Example: Height 100, Width 420 gives boxHeight 10, a track from y 40 to 60, radius
            // 20, stops at x 20 and 400, and sliderRange 380.
            if (reCalculatePos)
            {
                var boxHeight = Height / 10f;
                verticalCenter = Height / 2f;
                topOfSlider = verticalCenter - (1 * boxHeight);
                botOfSlider = verticalCenter + (1 * boxHeight);

                radius = 2 * boxHeight;
                leftStop = radius;
                rightStop = Width - radius;

                maxMiredPos = new Android.Graphics.PointF(leftStop, verticalCenter);
                minMiredPos = new Android.Graphics.PointF(rightStop, verticalCenter);

                gradient = new LinearGradient(leftStop, 0, rightStop, 1, colors, positions, Shader.TileMode.Clamp);

                sliderRange = rightStop - leftStop;

                // With sliderRange 380 this is about 0.263 units per pixel.
                sliderMultiple = MIRED_MINIMUM / sliderRange;

                reCalculatePos = false;
            }

            // Value to pixel: 250 gives (250−100)/3 = 50, then 100−50 = 50, then 50/0.263 + 20 ≈
            // 210, the track middle; 400 lands on the left stop and 100 on the right. Must run
            // after the layout block, which supplies leftStop, sliderMultiple and the point
            // objects.
            if (externalUpdate == true)
            {
                float s = (cTSliderView.RangeValues[0] - MIRED_MINIMUM)/ miredMultiple;
                s = MIRED_MINIMUM - s;
                maxMiredPos.X = (s/ sliderMultiple) + leftStop;

                s = (cTSliderView.RangeValues[1] - MIRED_MINIMUM) / miredMultiple;
                s = MIRED_MINIMUM - s;
                minMiredPos.X = (s / sliderMultiple) + leftStop;

                externalUpdate = false;
            }

            paint.SetStyle(Paint.Style.Fill);
            paint.SetShader(gradient);
            var rect = new RectF(leftStop, topOfSlider, rightStop, botOfSlider);
            // Track is filled with the gradient shader.
            canvas.DrawRoundRect(rect, 10, 10, paint);

            paint.SetStyle(Paint.Style.Fill);
            // The shader must be cleared or the thumbs would be painted with the gradient instead
            // of the solid colour.
            paint.SetShader(null);
            paint.Color = Android.Graphics.Color.DarkSlateGray;

            // Thumbs are only drawn when enabled, which matches OnTouchEvent ignoring input when
            // disabled.
            if (Element.IsEnabled == true)
            {
                canvas.DrawCircle(maxMiredPos.X, maxMiredPos.Y, activeControl == ActiveControl.MaxMired ? radius * 2f : radius, paint);
                canvas.DrawCircle(minMiredPos.X, minMiredPos.Y, activeControl == ActiveControl.MinMired ? radius * 2f : radius, paint);
            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Returning true still consumes the event, so disabled or undrawn sliders swallow
            // touches.
            if (cTSliderView == null || cTSliderView.IsEnabled == false)
            {
                return true;
            }

            // Masking strips the pointer index bits so multi-touch actions compare against the
            // plain action codes.
            var action = e.Action & MotionEventActions.Mask;
            int pointerIndex;

            switch (action)
            {
                case MotionEventActions.Down:
                    activePointerId = e.GetPointerId(0);
                    pointerIndex = e.FindPointerIndex(activePointerId);

                    if (pointerIndex != -1)
                    {
                        // The no-index overload reads pointer 0, the same pointer whose ID was
                        // just stored.
                        xTouch = e.GetX();
                        yTouch = e.GetY();
                        activeControl = ControlHitTest(xTouch, yTouch);
                        Invalidate();
                    }
                    break;
                case MotionEventActions.Move:
                    pointerIndex = e.FindPointerIndex(activePointerId);

                    if (pointerIndex != -1)
                    {
                        xTouch = e.GetX(pointerIndex);
                        yTouch = e.GetY(pointerIndex);

                        // Touches that missed both thumbs are tracked but move nothing.
                        if (activeControl == ActiveControl.None)
                            break;

                        UpdatePos();

                        // Pixel to value: x 210 gives 0.263 × 190 ≈ 50, then 100−50 = 50, then 3 ×
                        // 50 + 100 = 250. The left stop gives 400 and the right stop 100.
                        float s = sliderMultiple * (maxMiredPos.X - leftStop);
                        s = MIRED_MINIMUM - s;
                        float maxV = (miredMultiple * s) + MIRED_MINIMUM;

                        s = sliderMultiple * (minMiredPos.X - leftStop);
                        s = MIRED_MINIMUM - s;
                        float minV = (miredMultiple * s) + MIRED_MINIMUM;

                        // The uint cast truncates the fraction, e.g. 249.9 becomes 249.
                        cTSliderView.SetCTSliderValue((uint)maxV, (uint)minV, true);

                        Invalidate();
                    }
                    break;
                case MotionEventActions.Up:
                case MotionEventActions.Cancel:
                    // Ending the gesture clears the grab so the enlarged thumb shrinks back on the
                    // next draw.
                    activeControl = ActiveControl.None;
                    activePointerId = InvalidPointerId;
                    Invalidate();
                    break;
                // Extra fingers neither start nor end a drag; Move keeps following
                // activePointerId.
                case MotionEventActions.PointerUp:
                    break;
                case MotionEventActions.PointerDown:
                    break;
                default:
                    break;
            }

            return true;
        }

        /// <summary>
        /// Tests the square around each thumb at normal radius, even when that thumb is drawn
        /// enlarged.
        /// </summary>
        private ActiveControl ControlHitTest(float x, float y)
        {
            // Check the max mired control
            var rect = new RectangleF(maxMiredPos.X - radius,
                                      maxMiredPos.Y - radius,
                                      radius * 2,
                                      radius * 2);
            // The max thumb is tested first, so where the squares overlap it wins.
            if (rect.Contains(x, y))
                return ActiveControl.MaxMired;

            // Check the min mired control
            rect = new RectangleF(minMiredPos.X - radius,
                                  minMiredPos.Y - radius,
                                  radius * 2,
                                  radius * 2);
            if (rect.Contains(x, y))
                return ActiveControl.MinMired;

            return ActiveControl.None;
        }

        /// <summary>
        /// Each thumb moves only while the touch is strictly inside its allowed band, and each
        /// thumb stays more than a radius away from the other. A touch past a bound leaves the
        /// thumb where it was rather than snapping it to the limit.
        /// </summary>
        private void UpdatePos()
        {
            if (activeControl == ActiveControl.MaxMired)
            {
                if (xTouch > leftStop && xTouch < (minMiredPos.X - radius))
                {
                    maxMiredPos.X = xTouch;
                }
            }

            if (activeControl == ActiveControl.MinMired)
            {
                if (xTouch > (maxMiredPos.X + radius) && xTouch < rightStop)
                {
                    minMiredPos.X = xTouch;
                }
            }

        }

        /// <summary>
        /// None means no thumb is grabbed; the other two name the left and right thumbs.
        /// </summary>
        enum ActiveControl
        {
            None, MaxMired, MinMired
        }
    }
}
