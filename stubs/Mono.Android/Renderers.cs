// Stand-in for Xamarin.Forms.Platform.Android: the renderer classes (element changes, property changes, native controls).
using System;
using System.ComponentModel;
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using AButton = Android.Widget.Button;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement)
        {
        }
    }

    public interface IVisualElementRenderer : IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }

        event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        void SetElement(VisualElement element);
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self)
        {
            return new AColor((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
        }
    }

    /// <summary>A view group that renders one element: SetElement raises OnElementChanged, the element's
    /// PropertyChanged comes to OnElementPropertyChanged, and its background colour is drawn.</summary>
    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element
        {
            get { return Element; }
        }

        AView IVisualElementRenderer.View
        {
            get { return this; }
        }

        public event EventHandler<VisualElementChangedEventArgs> ElementChanged;

        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            SetElement((TElement)element);
        }

        public void SetElement(TElement element)
        {
            var oldElement = Element;
            Element = element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
            ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(oldElement, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
            if (e.NewElement != null)
            {
                UpdateBackgroundColor();
            }
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VisualElement.BackgroundColorProperty.PropertyName)
            {
                UpdateBackgroundColor();
            }
        }

        protected virtual void UpdateBackgroundColor()
        {
            if (!Element.BackgroundColor.IsDefault)
            {
                SetBackgroundColor(Element.BackgroundColor.ToAndroid());
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }

        /// <summary>As Forms: the renderer lets go of its element, without another OnElementChanged.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Element.PropertyChanged -= OnElementPropertyChanged;
                Element = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>A renderer holding a native control (Control) that fills it.</summary>
    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl()
        {
            return default(TNativeView);
        }

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
            {
                RemoveView(Control);
            }
            Control = control;
            if (control != null)
            {
                control.Enabled = Element == null || Element.IsEnabled;
                AddView(control);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName && Control != null)
            {
                Control.Enabled = Element.IsEnabled;
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            // Lays the control out to fill the renderer without measuring it first; Forms measures
            // the control with exact specs for that size before calling Layout.
            Control?.Layout(0, 0, r - l, b - t);
        }
    }

    public abstract class ViewRenderer : ViewRenderer<View, AView>
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }
    }

    /// <summary>A native button: its click sends Clicked, its touch down and up Pressed and Released.</summary>
    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        protected override AButton CreateNativeControl()
        {
            return new AButton(Context);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    var button = CreateNativeControl();
                    button.Click += OnButtonClick;
                    button.Touch += OnButtonTouch;
                    SetNativeControl(button);
                }
                // Only the text is copied to the native button, here and on Text changes; the
                // Forms renderer also applies font, text colour, border, padding and image.
                Control.Text = e.NewElement.Text;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Button.TextProperty.PropertyName)
            {
                Control.Text = Element.Text;
            }
        }

        void OnButtonClick(object sender, EventArgs e)
        {
            Element?.SendClicked();
        }

        void OnButtonTouch(object sender, AView.TouchEventArgs e)
        {
            e.Handled = false;
            if (e.Event.Action == MotionEventActions.Down)
            {
                Element?.SendPressed();
            }
            else if (e.Event.Action == MotionEventActions.Up)
            {
                Element?.SendReleased();
            }
        }
    }

    /// <summary>Fills itself with the box's Color.</summary>
    public class BoxRenderer : VisualElementRenderer<BoxView>
    {
        public BoxRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == BoxView.ColorProperty.PropertyName)
            {
                UpdateBackgroundColor();
            }
        }

        protected override void UpdateBackgroundColor()
        {
            var color = Element.Color.IsDefault ? Element.BackgroundColor : Element.Color;
            if (!color.IsDefault)
            {
                SetBackgroundColor(color.ToAndroid());
            }
        }
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
        public PageRenderer(Context context) : base(context)
        {
        }
    }
}
