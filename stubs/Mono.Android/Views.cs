// Stand-in for Xamarin.Android's Android.Views (and .Accessibility): views that lay out, draw on a canvas and take touches.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;

namespace Android.Views
{
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        Outside = 4,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 255,
    }

    [Flags]
    public enum GravityFlags
    {
        Center = 17,
    }

    /// <summary>A one-finger touch (pointer id 0), in the receiving view's pixels.</summary>
    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly float x;
        readonly float y;

        internal MotionEvent(long downTime, long eventTime, MotionEventActions action, float x, float y)
        {
            DownTime = downTime;
            EventTime = eventTime;
            Action = action;
            this.x = x;
            this.y = y;
        }

        public MotionEventActions Action { get; }
        public long DownTime { get; }
        public long EventTime { get; }

        public int PointerCount
        {
            get { return 1; }
        }

        public float GetX()
        {
            return x;
        }

        public float GetY()
        {
            return y;
        }

        public float GetX(int pointerIndex)
        {
            CheckIndex(pointerIndex);
            return x;
        }

        public float GetY(int pointerIndex)
        {
            CheckIndex(pointerIndex);
            return y;
        }

        public int GetPointerId(int pointerIndex)
        {
            CheckIndex(pointerIndex);
            return 0;
        }

        public int FindPointerIndex(int pointerId)
        {
            return pointerId == 0 ? 0 : -1;
        }

        static void CheckIndex(int pointerIndex)
        {
            if (pointerIndex != 0)
            {
                throw new Java.Lang.IllegalArgumentException("pointerIndex out of range");
            }
        }

        /// <summary>The same touch as a child at (dx, dy) sees it.</summary>
        internal MotionEvent Offset(float dx, float dy, MotionEventActions action)
        {
            return new MotionEvent(DownTime, EventTime, action, x + dx, y + dy);
        }
    }

    public class View : Java.Lang.Object
    {
        internal ViewGroup parent;
        internal volatile bool dirty = true;
        bool layoutRequested = true;
        bool willNotDraw;
        bool pressed;
        EventHandler click;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public Drawable Background { get; private set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public int Width
        {
            get { return Right - Left; }
        }

        public int Height
        {
            get { return Bottom - Top; }
        }

        public View RootView
        {
            get
            {
                var view = this;
                while (view.parent != null)
                {
                    view = view.parent;
                }
                return view;
            }
        }

        public event EventHandler Click
        {
            add
            {
                Clickable = true;
                click += value;
            }
            remove
            {
                click -= value;
            }
        }

        /// <summary>Handled starts true, as in Xamarin.Android: a handler that lets the touch go on sets it false.</summary>
        public event EventHandler<TouchEventArgs> Touch;

        public void SetWillNotDraw(bool willNotDraw)
        {
            this.willNotDraw = willNotDraw;
        }

        public void SetBackgroundColor(Android.Graphics.Color color)
        {
            Background = new ColorDrawable(color);
            Invalidate();
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
            // Only marks the view for redrawing; Android also requests a new layout when the
            // padding changes.
            Invalidate();
        }

        public void GetDrawingRect(Rect outRect)
        {
            outRect.Set(0, 0, Width, Height);
        }

        /// <summary>Marks the view (and so the renderer it belongs to) for drawing at the next step of the loop.</summary>
        public void Invalidate()
        {
            for (var view = this; view != null; view = view.parent)
            {
                view.dirty = true;
            }
        }

        public void RequestLayout()
        {
            for (var view = this; view != null; view = view.parent)
            {
                view.layoutRequested = true;
            }
        }

        public void Layout(int l, int t, int r, int b)
        {
            int oldWidth = Width;
            int oldHeight = Height;
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            if (Width != oldWidth || Height != oldHeight)
            {
                OnSizeChanged(Width, Height, oldWidth, oldHeight);
                Invalidate();
            }
            if (changed || layoutRequested)
            {
                layoutRequested = false;
                OnLayout(changed, l, t, r, b);
            }
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        /// <summary>Background, then OnDraw, then the children (DispatchDraw).</summary>
        public virtual void Draw(Canvas canvas)
        {
            dirty = false;
            if (Background != null)
            {
                Background.SetBounds(0, 0, Width, Height);
                Background.Draw(canvas);
            }
            OnDraw(canvas);
            DispatchDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void DispatchDraw(Canvas canvas)
        {
        }

        /// <summary>As a parent draws a child: a view that will not draw and has no background only draws its children.</summary>
        internal void DrawFromParent(Canvas canvas)
        {
            if (willNotDraw && Background == null)
            {
                dirty = false;
                DispatchDraw(canvas);
            }
            else
            {
                Draw(canvas);
            }
        }

        /// <summary>The touch listeners (the Touch event) first, then OnTouchEvent.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (Enabled && Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled)
                {
                    return true;
                }
            }
            return OnTouchEvent(e);
        }

        /// <summary>A clickable view takes the touch; an Up that ends a press inside it clicks (posted, as Android does).</summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable)
            {
                return false;
            }
            if (!Enabled)
            {
                return true;
            }
            switch (e.Action & MotionEventActions.Mask)
            {
                case MotionEventActions.Down:
                    pressed = true;
                    break;
                case MotionEventActions.Move:
                    // Any distance outside the bounds ends the press; Android allows a touch-slop
                    // margin around the view before it does.
                    if (e.GetX() < 0 || e.GetY() < 0 || e.GetX() >= Width || e.GetY() >= Height)
                    {
                        pressed = false;
                    }
                    break;
                case MotionEventActions.Up:
                    if (pressed)
                    {
                        pressed = false;
                        Host.Post(() => PerformClick());
                    }
                    break;
                case MotionEventActions.Cancel:
                    pressed = false;
                    break;
            }
            return true;
        }

        public virtual bool PerformClick()
        {
            if (click == null)
            {
                return false;
            }
            click(this, EventArgs.Empty);
            return true;
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> children = new List<View>();
        View touchTarget;

        protected ViewGroup(Context context) : base(context)
        {
            SetWillNotDraw(true);
        }

        public void AddView(View child)
        {
            if (child.parent != null)
            {
                // Throws Java.Lang.RuntimeException, where Android throws IllegalStateException,
                // its subclass, so a handler for that narrower type does not catch it here.
                throw new Java.Lang.RuntimeException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            children.Add(child);
            child.parent = this;
            RequestLayout();
            Invalidate();
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.parent = null;
                if (touchTarget == child)
                {
                    touchTarget = null;
                }
                RequestLayout();
                Invalidate();
            }
        }

        protected abstract override void OnLayout(bool changed, int l, int t, int r, int b);

        protected override void DispatchDraw(Canvas canvas)
        {
            long drawingTime = System.Environment.TickCount64;
            foreach (var child in children.ToList())
            {
                DrawChild(canvas, child, drawingTime);
            }
        }

        protected virtual bool DrawChild(Canvas canvas, View child, long drawingTime)
        {
            canvas.Save();
            canvas.Translate(child.Left, child.Top);
            canvas.ClipRect(0, 0, child.Width, child.Height);
            child.DrawFromParent(canvas);
            canvas.Restore();
            return false;
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return false;
        }

        /// <summary>As Android's ViewGroup: OnInterceptTouchEvent sees the stream; a Down goes to the child under it,
        /// which then gets the rest of the gesture; with no such child the group handles it as a view.</summary>
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            var action = ev.Action & MotionEventActions.Mask;
            if (action == MotionEventActions.Down)
            {
                touchTarget = null;
            }
            // There is no RequestDisallowInterceptTouchEvent here, so a child cannot stop its
            // ancestors from intercepting as it can on Android; there is also one touch target,
            // where Android keeps one per pointer.
            bool intercepted = action == MotionEventActions.Down || touchTarget != null ? OnInterceptTouchEvent(ev) : true;
            bool handled = false;
            bool delivered = false;
            if (!intercepted && action == MotionEventActions.Down)
            {
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    var child = children[i];
                    if (ev.GetX() >= child.Left && ev.GetX() < child.Right && ev.GetY() >= child.Top && ev.GetY() < child.Bottom
                        && child.DispatchTouchEvent(ev.Offset(-child.Left, -child.Top, ev.Action)))
                    {
                        touchTarget = child;
                        handled = delivered = true;
                        break;
                    }
                }
            }
            if (touchTarget == null)
            {
                handled = base.DispatchTouchEvent(ev);
            }
            else if (!delivered)
            {
                var target = touchTarget;
                if (intercepted)
                {
                    touchTarget = null;
                    target.DispatchTouchEvent(ev.Offset(-target.Left, -target.Top, MotionEventActions.Cancel));
                    handled = true;
                }
                else
                {
                    handled = target.DispatchTouchEvent(ev.Offset(-target.Left, -target.Top, ev.Action));
                }
            }
            if (action == MotionEventActions.Up || action == MotionEventActions.Cancel)
            {
                touchTarget = null;
            }
            return handled;
        }
    }
}

namespace Android.Views.Accessibility
{
    public class AccessibilityNodeInfo : Java.Lang.Object
    {
    }
}
