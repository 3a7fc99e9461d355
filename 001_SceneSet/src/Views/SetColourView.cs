/*
 * Declares a view that holds three bindable gradient colours (start, mid and end), two bindable
 * flags and a current colour position, with two events that report that position. The class itself
 * has no drawing code. Calling ColourPositionTap or ColourPositionReady raises
 * ColourPositionSelected or ColourPositionGo with a SetColourEventArgs built from the value of
 * currColourPosition at that moment.
 */
using System;
using SceneSet.Events;
using Xamarin.Forms;

namespace SceneSet
{
    public class SetColourView : View
    {
        /// <summary>
        /// Identifies which of the three gradient colours an event refers to, in the same order as
        /// StartColour, MidColour and EndColour.
        /// </summary>
        public enum ColourPosition
        {
            StartPos,
            MidPos,
            EndPos
        };

        //--------------------------------------------------------
        // Colours to use to display the gradient
        //--------------------------------------------------------
        public static readonly BindableProperty StartColourProperty =
            BindableProperty.Create(propertyName: "StartColour",
                returnType: typeof(Color),
                declaringType: typeof(SetColourView),
                defaultValue: Color.Default,
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Like the other bindable properties here, it binds two-way by default, so a value set on
        /// the view is pushed back to a bound source; until set, it is Color.Default.
        /// </summary>
        public Color StartColour
        {
            get => (Color)GetValue(StartColourProperty);
            set => SetValue(StartColourProperty, value);
        }

        public static readonly BindableProperty MidColourProperty =
            BindableProperty.Create(propertyName: "MidColour",
                returnType: typeof(Color),
                declaringType: typeof(SetColourView),
                defaultValue: Color.Default,
                defaultBindingMode: BindingMode.TwoWay);

        public Color MidColour
        {
            get => (Color)GetValue(MidColourProperty);
            set => SetValue(MidColourProperty, value);
        }

        public static readonly BindableProperty EndColourProperty =
            BindableProperty.Create(propertyName: "EndColour",
                returnType: typeof(Color),
                declaringType: typeof(SetColourView),
                defaultValue: Color.Default,
                defaultBindingMode: BindingMode.TwoWay);

        public Color EndColour
        {
            get => (Color)GetValue(EndColourProperty);
            set => SetValue(EndColourProperty, value);
        }

        //--------------------------------------------------------
        // Display position or no of default colours.
        //--------------------------------------------------------
        public static readonly BindableProperty DefaultPositionProperty =
            BindableProperty.Create(propertyName: "DefaultPosition",
                returnType: typeof(bool),
                declaringType: typeof(SetColourView),
                defaultValue: false,
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Defaults to false; the property only stores the flag and nothing in this class reads it.
        /// </summary>
        public bool DefaultPosition
        {
            get => (bool)GetValue(DefaultPositionProperty);
            set => SetValue(DefaultPositionProperty, value);
        }

        public event EventHandler<SetColourEventArgs> ColourPositionSelected;

        //--------------------------------------------------------
        // Show position or no markers.
        //--------------------------------------------------------
        public static readonly BindableProperty MarkersVisibleProperty =
            BindableProperty.Create(propertyName: "MarkersVisible",
                returnType: typeof(bool),
                declaringType: typeof(SetColourView),
                defaultValue: false,
                defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Defaults to false and binds two-way; like DefaultPosition it is only stored here.
        /// </summary>
        public bool MarkersVisible
        {
            get => (bool)GetValue(MarkersVisibleProperty);
            set => SetValue(MarkersVisibleProperty, value);
        }

        /// <summary>
        /// A public field, not a bindable property, so changing it raises no property notification;
        /// it starts at MidPos and is read each time either event is raised.
        /// </summary>
        public ColourPosition currColourPosition = ColourPosition.MidPos;

        /// <summary>
        /// Raises ColourPositionSelected synchronously, carrying the position current at the time
        /// of the call.
        /// </summary>
        public void ColourPositionTap()
        {
            ColourPositionSelected(this, new SetColourEventArgs(currColourPosition));
        }

        public event EventHandler<SetColourEventArgs> ColourPositionGo;


        /// <summary>
        /// Matches ColourPositionTap but raises ColourPositionGo instead, so subscribers can tell
        /// the two calls apart by which event fires.
        /// </summary>
        public void ColourPositionReady()
        {
            ColourPositionGo(this, new SetColourEventArgs(currColourPosition));
        }
    }
}
