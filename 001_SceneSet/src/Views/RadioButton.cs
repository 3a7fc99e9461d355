using System;
using Xamarin.Forms;

using SceneSet.Events;

namespace SceneSet
{
    /// <summary>
    /// Radio button choosing an orbit control type (older name of RadioButtonView). It has no renderer:
    /// it shows its state as a filled or empty circle, and a tap raises its touch down and touch up.
    /// </summary>
    public class RadioButton : ContentView
    {
        #region BindableProperties
        public static readonly BindableProperty SelectedProperty = BindableProperty.Create(nameof(Selected), typeof(bool), typeof(RadioButton), false,
            propertyChanged: (b, o, n) => ((Label)((RadioButton)b).Content).Text = (bool)n ? "●" : "○");
        public static readonly BindableProperty ControlTypeProperty = BindableProperty.Create(nameof(ControlType), typeof(GroupPage.OrbitControlType), typeof(RadioButton), GroupPage.OrbitControlType.Level);
        #endregion

        public bool Selected
        {
            get { return (bool)GetValue(SelectedProperty); }
            set { SetValue(SelectedProperty, value); }
        }

        public GroupPage.OrbitControlType ControlType
        {
            get { return (GroupPage.OrbitControlType)GetValue(ControlTypeProperty); }
            set { SetValue(ControlTypeProperty, value); }
        }

        public event EventHandler<RadioButtonEventArgs> NewRadioButtonEvent;

        public RadioButton()
        {
            Content = new Label { Text = "○", HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            var tapped = new TapGestureRecognizer();
            tapped.Tapped += (sender, e) =>
            {
                NewRadioButtonEvent?.Invoke(this, new RadioButtonEventArgs(RadioButtonEvents.TouchDown));
                NewRadioButtonEvent?.Invoke(this, new RadioButtonEventArgs(RadioButtonEvents.TouchUp));
            };
            GestureRecognizers.Add(tapped);
        }
    }
}
