/*
 * Shows a colour-temperature range editor: a title, two kelvin readouts, a CTSliderView and four
 * step buttons, laid out in a four-row grid. The range is held as two mired values, HighestMired
 * and LowestMired, which the constructor seeds from AppData.CurrentGroup. The slider, the buttons
 * and SetSliderVals all write these fields, and every change is shown in kelvin through
 * UpdateCTLabels and RoundKelvinVal. Slider moves and button steps both raise OnCTValueChanged, so
 * listeners read the two public fields after the event rather than from its arguments.
 */
using System;
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using SceneSet.Resx;

namespace SceneSet
{
    public class CTRangeContentView : ContentView
    {

        Color labelColor = Xamarin.Forms.Color.Black;
        Color disabledLabelColor = Xamarin.Forms.Color.Gray;
        Color buttonBorderColor = Xamarin.Forms.Color.Black;

        /// <summary>
        /// Localised captions with a trailing colon; each is placed before its kelvin readout.
        /// </summary>
        string lowerLimitMsg = AppResources.MinimumTxt+":";
        string upperLimitMsg = AppResources.MaximumTxt+":";


        Label mainTitle, ctLowerLimitLabel, ctUpperLimitLabel, ctLowerValLabel, ctUpperValLabel;

        CTSliderView cTSliderView;

        Button upperLimitInc, upperLimitDec, lowerLimitInc, lowerLimitDec;

        const double ctLimitBtnWidth = 40;

        /// <summary>
        /// Current range in mireds (1,000,000 / kelvin), so HighestMired is the warm, low-kelvin
        /// end. Button steps never push the two past each other, raise HighestMired above 400 or
        /// drop LowestMired below 100.
        /// </summary>
        public UInt32 HighestMired=0, LowestMired=0;

        double mainLabelSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
        double subLabelSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

        /// <summary>
        /// Raised after a slider drag or a button step has changed the range. It carries empty
        /// EventArgs, so handlers must read HighestMired and LowestMired.
        /// </summary>
        public event EventHandler<EventArgs> OnCTValueChanged;

        Grid mainGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            Margin = 20,
        };
        public CTRangeContentView ()
        {

            // Rows hold, in order, the title, the readouts, the slider (twice the height of each
            // other row) and the buttons.
            mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(2, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            // Slider changes come back through cTSliderView_CTSliderValueChanged into the mired
            // fields and the labels.
            cTSliderView = new CTSliderView();
            cTSliderView.CTSliderValueChanged += new System.EventHandler<System.EventArgs>(cTSliderView_CTSliderValueChanged);


            RelativeLayout relativeLayout = new RelativeLayout();
            if (Device.Idiom == TargetIdiom.Phone)
            {
                relativeLayout.Children.Add(cTSliderView,
                   Constraint.Constant(0),
                   Constraint.Constant(0),
                   Constraint.Constant(150),
                   null);
            }
            else
            {
                relativeLayout.Children.Add(cTSliderView,
                   Constraint.Constant(0),
                   Constraint.Constant(150),
                   Constraint.Constant(400),
                   null);
            }

            ctUpperLimitLabel = new Label { Text = upperLimitMsg, TextColor = labelColor, FontSize = subLabelSize, HorizontalTextAlignment = TextAlignment.Start };
            ctLowerLimitLabel = new Label { Text = lowerLimitMsg, TextColor = labelColor, FontSize = subLabelSize, HorizontalTextAlignment = TextAlignment.Start };

            ctUpperValLabel = new Label { FontSize = subLabelSize, TextColor = labelColor, HorizontalTextAlignment = TextAlignment.Center };
            ctLowerValLabel = new Label { FontSize = subLabelSize, TextColor = labelColor, HorizontalTextAlignment = TextAlignment.Center };


            // The upper pair steps HighestMired. "u+" adds one mired, which lowers the kelvin
            // shown, so its caption is "-"; "u-" subtracts one and is captioned "+".
            // ctLimits_Clicked dispatches on StyleId, so captions can change freely but StyleId
            // values must match its cases.
            upperLimitInc = new Button
            {
                Text = "-",
                StyleId = "u+", BorderColor = buttonBorderColor, CornerRadius = 4, BorderWidth = 1,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = ctLimitBtnWidth
            };
            upperLimitInc.Clicked += ctLimits_Clicked;

            upperLimitDec = new Button
            {
                Text = "+",
                StyleId = "u-", BorderColor = buttonBorderColor, CornerRadius = 4, BorderWidth = 1,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = ctLimitBtnWidth
            };
            upperLimitDec.Clicked += ctLimits_Clicked;


            // The same scheme applies to LowestMired, with "l+" and "l-".
            lowerLimitInc = new Button
            {
                Text = "-",
                StyleId = "l+", BorderColor = buttonBorderColor, CornerRadius = 4, BorderWidth = 1,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = ctLimitBtnWidth
            };
            lowerLimitInc.Clicked += ctLimits_Clicked;


            lowerLimitDec = new Button
            {
                Text = "+",
                StyleId = "l-", BorderColor = buttonBorderColor, CornerRadius = 4, BorderWidth = 1,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = ctLimitBtnWidth
            };
            lowerLimitDec.Clicked += ctLimits_Clicked;

            // The upper-limit buttons sit at the left of the bottom row and the lower-limit
            // buttons at the right.
            StackLayout ctLimitsStack = new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand };
            ctLimitsStack.Children.Add(
                new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = 
                {
                    upperLimitInc,
                    upperLimitDec
                } }
            );
            ctLimitsStack.Children.Add(
                new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.EndAndExpand,
                Children =
                {
                    lowerLimitInc,
                    lowerLimitDec
                }}
            );

            StackLayout mainStack = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand };
            mainTitle = new Label { Text = AppResources.TemperatureRangeTxt, TextColor = labelColor, FontSize = mainLabelSize, HorizontalTextAlignment = TextAlignment.Start, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.Fill };
            mainStack.Children.Add(mainTitle);
            StackLayout limitValuesStack = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Fill };
            // The Minimum caption is paired with the HighestMired readout and Maximum with
            // LowestMired, because kelvin falls as mireds rise: 153 mireds shows 6525 K and 370
            // shows 2700 K.
            limitValuesStack.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, Children = { ctLowerLimitLabel, ctUpperValLabel } });
            limitValuesStack.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, Children = { ctUpperLimitLabel, ctLowerValLabel } });


            mainStack.Children.Add(limitValuesStack);

            // Only the fields are seeded here; the slider and the readouts are first filled when
            // OnSizeAllocated calls SetSliderVals.
            HighestMired = AppData.CurrentGroup.HighestMired;
            LowestMired = AppData.CurrentGroup.LowestMired;

            mainGrid.Children.Add(mainTitle, 0, 0);
            mainGrid.Children.Add(mainStack, 0, 1);
            mainGrid.Children.Add(cTSliderView, 0, 2);

            mainGrid.Children.Add(ctLimitsStack, 0, 3);

            Content = mainGrid;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Every layout pass pushes the stored range back to the slider and the labels, so
            // values assigned straight to the public fields appear at the next size allocation.
            base.OnSizeAllocated(width, height);
            SetSliderVals(HighestMired, LowestMired);
        }


        /// <summary>
        /// Stores the range, hands it to the slider as {high, low}, the same order as
        /// CTSliderView's default {350, 150}, and refreshes the readouts. It does not itself raise
        /// OnCTValueChanged.
        /// </summary>
        public void SetSliderVals(UInt32 HiMired, UInt32 LoMired)
        {

            HighestMired = HiMired;
            LowestMired = LoMired;

            cTSliderView.RangeValues = new uint[2]{HiMired, LoMired };



            UpdateCTLabels(HiMired,LoMired);
        }

        /// <summary>
        /// Each readout shows kelvin rounded by RoundKelvinVal with a " K" suffix; both arguments
        /// must be non-zero.
        /// </summary>
        private void UpdateCTLabels(UInt32 HiMired, UInt32 LoMired)
        {
            UInt32 kelvin = RoundKelvinVal(HiMired);
            ctUpperValLabel.Text = kelvin.ToString() + " K";
            kelvin = RoundKelvinVal(LoMired);
            ctLowerValLabel.Text = kelvin.ToString() + " K";
        }

        /// <summary>
        /// Takes the slider's MaxMired and MinMired as given, without writing RangeValues back,
        /// refreshes the readouts and then notifies listeners.
        /// </summary>
        private void cTSliderView_CTSliderValueChanged(object sender, System.EventArgs e)
        {
            HighestMired = cTSliderView.MaxMired;
            LowestMired = cTSliderView.MinMired;

            UpdateCTLabels(HighestMired, LowestMired);

            if (OnCTValueChanged!=null)
            {
                OnCTValueChanged(this, new System.EventArgs());
            }
        }



        /// <summary>
        /// Steps one end of the range by one mired, chosen by the button's StyleId. A limit already
        /// reached, a sender that is not a Button or an unknown StyleId leaves update false, so
        /// nothing is redrawn and no event fires.
        /// </summary>
        private void ctLimits_Clicked(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn!=null)
            {
                bool update = false;

                switch (btn.StyleId)
                {
                    case "u+": // increase max
                        // Stops at 400 mireds, which is 2500 K.
                        if (HighestMired < CTSliderView.AbsoluteMaximumMired)
                        {
                            HighestMired++;
                            update = true;
                        }
                        break;
                    case "u-":  // decrease max bounds
                        // Keeps HighestMired at or above LowestMired; with both at 250, "u-" does
                        // nothing.
                        if (HighestMired > LowestMired)
                        {
                            HighestMired--;
                            update = true;
                        }
                        break;
                    case "l+": // increase min
                        // The mirror check of "u-": LowestMired can rise only to HighestMired.
                        if (LowestMired < HighestMired)
                        {
                            LowestMired++;
                            update = true;
                        }
                        break;
                    case "l-":  // decrease min
                        // Stops at 100 mireds, which is 10000 K.
                        if (LowestMired > CTSliderView.AbsoluteMinimumMired)
                        {
                            LowestMired--;
                            update = true;
                        }
                        break;
                }

                if (update)
                {
                    // The slider gets the new pair in the same {high, low} order that
                    // SetSliderVals uses.
                    cTSliderView.RangeValues = new uint[2]{HighestMired, LowestMired};
                    UpdateCTLabels(HighestMired,LowestMired);
                    if (OnCTValueChanged != null)
                    {
                        OnCTValueChanged(this, new System.EventArgs());
                    }
                }

            }
        }


        /// <summary>
        /// Converts mireds to kelvin (1,000,000 / mired, truncated) and rounds the result to the
        /// nearest multiple of a step that grows as mireds fall, so cooler temperatures show
        /// coarser values. A zero argument throws DivideByZeroException.
        /// </summary>
        static public UInt32 RoundKelvinVal(UInt32 mired)
        {
            // Above 810 mireds the step stays 1, which leaves the truncated kelvin unchanged.
            UInt32 roundedStep = 1;
            if (mired <= 66)
                roundedStep = 250;
            else if (mired <= 78)
                roundedStep = 200;
            else if (mired <= 111)
                roundedStep = 100;
            else if (mired <= 151)
                roundedStep = 50;
            else if (mired <= 253)
                roundedStep = 25;
            else if (mired <= 256)
                roundedStep = 20;
            else if (mired <= 334 || mired == 370) // includes old 350 range
                roundedStep = 10;
            else if (mired <= 573)
                roundedStep = 5;
            else if (mired <= 810)
                roundedStep = 2;

            // Adding half a step before the integer division rounds half up. For 153 mireds the
            // step is 25: 1000000 / 153 = 6535, (6535 + 12) / 25 = 261, and 261 × 25 = 6525 K. For
            // 370 the step is 10: (2702 + 5) / 10 = 270, giving 2700 K.
            return ((1000000 / mired + roundedStep / 2) / roundedStep) * roundedStep;
        }

    }
}
