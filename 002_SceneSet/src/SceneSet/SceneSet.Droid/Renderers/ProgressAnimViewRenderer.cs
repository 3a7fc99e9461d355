/*
 * Animates the hold-to-confirm ring for ProgressAnimView on Android. A change of the element's
 * Trigger property starts or cancels three kinds of delayed callback on one main-looper Handler:
 * the Start tick, the End tick, and a self-reposting redraw loop. The startTime and running fields
 * are shared between those callbacks and Draw, which turns the elapsed time into the arc length.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;
using Android.OS;

[assembly: ExportRenderer(typeof(SceneSet.ProgressAnimView), typeof(SceneSet.Droid.ProgressAnimViewRenderer))]
namespace SceneSet.Droid
{
	/// <summary>
	/// The long press ring: on Start it ticks Start after StartSeconds and End after EndSeconds, drawing a ring
	/// that closes as the time runs; Reset stops it.
	/// </summary>
	public class ProgressAnimViewRenderer : ViewRenderer
	{
		/// <summary>
		/// Milliseconds between redraws while the ring runs; 50 gives about 20 frames a second.
		/// Being static, it applies to every instance.
		/// </summary>
		public static int animationInterval = 50;

		ProgressAnimView progressAnimView;
		/// <summary>
		/// Bound to the main looper, so posted callbacks run on the UI thread, where Invalidate and
		/// element calls belong. Since all callbacks share this handler, one
		/// RemoveCallbacksAndMessages(null) cancels them all.
		/// </summary>
		Handler handler = new Handler(Looper.MainLooper);
		Paint paint = new Paint();
		DateTime startTime;
		bool running;

		public ProgressAnimViewRenderer(Context context) : base(context)
		{
			// Without this, a view with no background skips Draw, and the ring would never appear.
			SetWillNotDraw(false);
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.View> e)
		{
			base.OnElementChanged(e);
			// This is null when the renderer is detached; Draw checks for that before using it.
			progressAnimView = e.NewElement as ProgressAnimView;
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if (e.PropertyName == ProgressAnimView.TriggerProperty.PropertyName)
			{
				if (progressAnimView.Trigger == ProgressAnimView.ProgressAnimTrigger.Start)
				{
					StartRing();
				}
				else if (progressAnimView.Trigger == ProgressAnimView.ProgressAnimTrigger.Reset)
				{
					StopRing();
				}
			}
		}

		void StartRing()
		{
			// Captured so that ticks still reach the element that was current when the ring
			// started.
			ProgressAnimView view = progressAnimView;
			// Cancels pending ticks from an earlier start, so a second Start restarts the timing
			// instead of stacking callbacks.
			handler.RemoveCallbacksAndMessages(null);
			startTime = DateTime.Now;
			running = true;
			handler.PostDelayed(() => view.ProgressAnimTick(ProgressAnimView.ProgressAnimEvType.Start, true), view.StartSeconds * 1000);
			handler.PostDelayed(() =>
			{
				// Clearing running before Invalidate makes the final redraw show an empty bright
				// arc, and it stops the Animate loop.
				running = false;
				Invalidate();
				view.ProgressAnimTick(ProgressAnimView.ProgressAnimEvType.End, true);
			}, view.EndSeconds * 1000);
			handler.PostDelayed(Animate, animationInterval);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Keeps any pending tick from firing after the renderer is gone.
				handler.RemoveCallbacksAndMessages(null);
			}
			base.Dispose(disposing);
		}

		void StopRing()
		{
			handler.RemoveCallbacksAndMessages(null);
			running = false;
			Invalidate();
		}

		void Animate()
		{
			if (running)
			{
				Invalidate();
				// Reposts itself only while running, so StopRing or the End callback ends the loop
				// at its next turn.
				handler.PostDelayed(Animate, animationInterval);
			}
		}

		public override void Draw(Canvas canvas)
		{
			base.Draw(canvas);

			if (progressAnimView == null || Width == 0 || Height == 0)
			{
				return;
			}

			// the part of the ring drawn bright is the part of EndSeconds gone by
			float sweep = running ? (float)Math.Min(360, (DateTime.Now - startTime).TotalSeconds * 360 / Math.Max(1, progressAnimView.EndSeconds)) : 0;
			// Stroke is a tenth of the shorter side, so a 200x300 view gets a 20 px stroke.
			// Insetting the oval by one stroke keeps the whole line inside the view.
			float stroke = Math.Min(Width, Height) / 10f;
			RectF oval = new RectF(stroke, stroke, Width - stroke, Height - stroke);

			paint.AntiAlias = true;
			paint.SetStyle(Paint.Style.Stroke);
			paint.StrokeWidth = stroke;
			paint.Color = Android.Graphics.Color.Argb(64, 255, 255, 255);
			// The dim full circle is the track the bright arc fills.
			canvas.DrawArc(oval, 0, 360, false, paint);
			paint.Color = Android.Graphics.Color.Argb(255, 255, 255, 255);
			// Starts at -90 degrees (12 o'clock) and runs clockwise. With EndSeconds 4 and one
			// second gone, the sweep is 90, a quarter ring. Math.Min caps it at 360, and
			// Math.Max(1, ...) keeps the divisor from being zero.
			canvas.DrawArc(oval, -90, sweep, false, paint);
		}
	}
}
