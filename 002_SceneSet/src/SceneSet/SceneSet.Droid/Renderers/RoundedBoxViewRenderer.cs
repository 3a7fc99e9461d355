/*
 * Draws a RoundedBoxView on Android by painting its fill and its outline itself instead of relying
 * on the base box drawing. Draw fills a rounded rectangle inset by the stroke thickness, then
 * strokes a rounded rectangle on the full drawing bounds with the same corner radius. A change to
 * corner radius, stroke colour or stroke thickness on the shared element triggers a redraw.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.ComponentModel;
using SceneSet.Events;
using SceneSet;

[assembly: ExportRenderer(typeof(SceneSet.RoundedBoxView), typeof(SceneSet.Droid.RoundedBoxViewRenderer))]
namespace SceneSet.Droid {
    public class RoundedBoxViewRenderer : BoxRenderer
    {
		Android.Graphics.Rect interior;
		Paint p = new Paint();
		Android.Graphics.Rect rc = new Android.Graphics.Rect();

		public RoundedBoxViewRenderer(Context context) : base(context)
		{
			// Android skips drawing calls for views flagged as not drawing, so clearing the flag
			// is what makes the overridden Draw run.
			SetWillNotDraw(false);
		}

		public override void Draw(Canvas canvas)
		{
			RoundedBoxView roundedBoxView = (RoundedBoxView)Element;

			GetDrawingRect(rc);
			// Copies the bounds so the inset below leaves rc untouched for the outline; for bounds
			// 0,0,100,50 with thickness 4 the fill area becomes 4,4,96,46.
			interior = new Android.Graphics.Rect(rc.Left, rc.Top, rc.Right, rc.Bottom);
			interior.Inset((int)roundedBoxView.StrokeThickness, (int)roundedBoxView.StrokeThickness);

			p.Color = roundedBoxView.FillColor.ToAndroid();
			p.AntiAlias = true;
			p.SetStyle(Paint.Style.Fill);
			canvas.DrawRoundRect(new RectF(interior), (float)roundedBoxView.CornerRadius, (float)roundedBoxView.CornerRadius, p);

			// The same Paint is reused, so colour, width and style are all reset before the
			// outline pass.
			p.Color = roundedBoxView.Stroke.ToAndroid();
			p.StrokeWidth = (float)roundedBoxView.StrokeThickness;
			p.SetStyle(Paint.Style.Stroke);
			canvas.DrawRoundRect(new RectF(rc), (float)roundedBoxView.CornerRadius, (float)roundedBoxView.CornerRadius, p);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if ((e.PropertyName == RoundedBoxView.CornerRadiusProperty.PropertyName) ||
				(e.PropertyName == RoundedBoxView.StrokeProperty.PropertyName) ||
				(e.PropertyName == RoundedBoxView.StrokeThicknessProperty.PropertyName))
			{
				Invalidate();
			}
		}
	}
}
