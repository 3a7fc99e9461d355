/*
 * Replaces the Android renderer for every Xamarin.Forms Button. Before each child draw it
 * reassigns the native control's text to itself, so the text is set again on every draw pass.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
[assembly: ExportRenderer(typeof(Button), typeof(SceneSet.Droid.ButtonFixRenderer))]

namespace SceneSet.Droid
{
    public class ButtonFixRenderer : ButtonRenderer
    {
        public ButtonFixRenderer(Context context) : base(context)
        {
        }

        protected override bool DrawChild(Canvas canvas, Android.Views.View child, long drawingTime)
        {
            Control.Text = Control.Text;
            return base.DrawChild(canvas, child, drawingTime);
        }
    }
}
