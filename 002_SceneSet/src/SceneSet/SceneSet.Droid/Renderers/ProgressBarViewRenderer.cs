/*
 * Paints ProgressBarView itself on Android instead of leaving it to BoxRenderer's drawing, in
 * three layers, and redraws whenever Progress changes.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;
using System.ComponentModel;

[assembly: ExportRenderer(typeof(SceneSet.ProgressBarView), typeof(SceneSet.Droid.ProgressBarViewRenderer))]
namespace SceneSet.Droid
{
	/* the upload/download bar: the box in Color, FillColor over Progress percent of it, the rounded stroke around */
	public class ProgressBarViewRenderer : BoxRenderer
	{
		Paint p = new Paint();
		Android.Graphics.Rect rc = new Android.Graphics.Rect();

		public ProgressBarViewRenderer(Context context) : base(context)
		{
			// Makes Android call the Draw override, which does all the painting.
			SetWillNotDraw(false);
		}

		public override void Draw(Canvas canvas)
		{
			ProgressBarView bar = (ProgressBarView)Element;
			float radius = (float)bar.CornerRadius;

			// Fills rc with the view's visible area in its own coordinates.
			GetDrawingRect(rc);
			RectF box = new RectF(rc);
			p.AntiAlias = true;
			p.SetStyle(Paint.Style.Fill);
			p.Color = bar.Color.ToAndroid();
			canvas.DrawRoundRect(box, radius, radius, p);

			p.Color = bar.FillColor.ToAndroid();
			// Fill width is the box width times min(Progress, 100) / 100. A 300 px box at Progress
			// 40 fills 120 px, and any value over 100 fills the whole box.
			canvas.DrawRoundRect(new RectF(box.Left, box.Top, box.Left + box.Width() * (float)System.Math.Min(bar.Progress, 100) / 100, box.Bottom), radius, radius, p);

			// The stroke is drawn last so it lies over the edges of both fills.
			p.Color = bar.Stroke.ToAndroid();
			p.StrokeWidth = (float)bar.StrokeThickness;
			p.SetStyle(Paint.Style.Stroke);
			canvas.DrawRoundRect(box, radius, radius, p);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			// Only a Progress change forces a redraw here; other properties are left to the base
			// renderer.
			if (e.PropertyName == ProgressBarView.ProgressProperty.PropertyName)
			{
				Invalidate();
			}
		}
	}
}
