// Stand-in for Xamarin.Android's Android.Widget: text views, buttons (they click) and toasts (a notice to the host).
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Views;
using Xamarin.Forms;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class TextView : Android.Views.View
    {
        string text = "";
        int textColor = unchecked((int)0xFF000000);

        public TextView(Context context) : base(context)
        {
        }

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? "";
                Invalidate();
            }
        }

        public void SetTextColor(ColorStateList colors)
        {
            // Keeps only the list's default colour, so pressed or disabled states draw the same;
            // Android picks the colour that matches the view's current state.
            textColor = colors.DefaultColor;
            Invalidate();
        }

        internal virtual bool CentersText
        {
            get { return false; }
        }

        /// <summary>Its text at 14sp, from the top left (a button centres it).</summary>
        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            var paint = new Paint { AntiAlias = true, Color = new Android.Graphics.Color(textColor) };
            paint.TextSize = 14 * Context.Resources.DisplayMetrics.Density;
            if (CentersText)
            {
                paint.TextAlign = Paint.Align.Center;
                canvas.DrawText(text, Width / 2f, (Height + paint.TextSize * 0.7f) / 2f, paint);
            }
            else
            {
                canvas.DrawText(text, PaddingLeft, PaddingTop + paint.TextSize, paint);
            }
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Clickable = true;
        }

        internal override bool CentersText
        {
            get { return true; }
        }
    }

    /// <summary>Shown as a notice to whoever drives the host: "toast: TEXT".</summary>
    public class Toast : Java.Lang.Object
    {
        string text;

        public Toast(Context context)
        {
        }

        public ToastLength Duration { get; set; }
        public Android.Views.View View { get; set; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(context) { text = text, Duration = duration };
        }

        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset)
        {
        }

        public void Show()
        {
            Host.Notice("toast: " + (text ?? (View as TextView)?.Text));
        }

        public void Cancel()
        {
        }
    }
}
