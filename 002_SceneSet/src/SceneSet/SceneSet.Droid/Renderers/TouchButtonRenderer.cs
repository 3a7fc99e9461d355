/*
 * Reports touch down, touch up and touch cancel on a TouchButton to its shared element as
 * TouchButtonEvents. The element reference is captured in Draw, and OnInterceptTouchEvent forwards
 * the events only while the button exists and is enabled. The base interception result is still
 * returned, so the button's normal handling goes on.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.ComponentModel;

[assembly: ExportRenderer(typeof(SceneSet.TouchButton), typeof(SceneSet.Droid.TouchButtonRenderer))]
namespace SceneSet.Droid
{
	public class TouchButtonRenderer : ButtonRenderer
	{
		static int InvalidPointerId = -1;
		TouchButton touchButton;
		int activePointerId = InvalidPointerId;

		public TouchButtonRenderer(Context context) : base(context)
		{
			SetWillNotDraw(false);
		}

		public override void Draw(Canvas canvas)
		{
			// Caches the element so the touch handler can use it; touches that arrive before the
			// first draw are not reported.
			touchButton = (TouchButton)Element;
			base.Draw(canvas);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
		}

		/// <summary>
		/// Observes the gesture while it passes through the interception path, recording the first
		/// pointer's id on down and resetting it on up or cancel.
		/// </summary>
		public override bool OnInterceptTouchEvent(MotionEvent e)
		{
			if ((touchButton != null) && touchButton.IsEnabled) {
				switch (e.Action & MotionEventActions.Mask) {
					case MotionEventActions.Down:
						activePointerId = e.GetPointerId(0);
						touchButton.SetTouchButtonEvent(Events.TouchButtonEvents.TouchDown, true);
						break;

					case MotionEventActions.Cancel:
						int currentPointerId = e.GetPointerId(0);
						activePointerId = InvalidPointerId;
						touchButton.SetTouchButtonEvent(Events.TouchButtonEvents.TouchCancelled, true);
						break;

					case MotionEventActions.Up:
						currentPointerId = e.GetPointerId(0);
						activePointerId = InvalidPointerId;
						touchButton.SetTouchButtonEvent(Events.TouchButtonEvents.TouchUp, true);
						break;
				}
			}
			return base.OnInterceptTouchEvent(e);
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
		{
			base.OnElementChanged(e);
		}
	}
}
