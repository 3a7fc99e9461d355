/*
 * Draws a non-interactive preview of a ButtonLayout: a translucent black rounded backdrop with a
 * four-column grid of placeholder buttons laid over it. Each ButtonLocation becomes a rounded box
 * showing a label or an image chosen by its button type. Widths come from the static
 * ScreenBuilderPage.layoutWidth and heights from buttonLayout.Height, both read when the layout
 * constraints are evaluated.
 */
using System;

using Xamarin.Forms;
using SceneSet.Resx;

namespace SceneSet
{
  class ButtonLayoutView : ContentView
  {
    public ButtonLayout buttonLayout;
    RelativeLayout rl;
    Grid buttonsGrid;

    public ButtonLayoutView(ButtonLayout buttLayout)
    {
      buttonLayout = buttLayout;
      buttonsGrid = new Grid { RowSpacing = 5 };
      // Four equal star columns share the grid width; rows beyond the single defined one are added
      // by the grid as button spans require.
      buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      buttonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      AddButtons();

      rl = new RelativeLayout();
      RoundedBoxView roundedBoxView = new RoundedBoxView
      {
        Color = Color.Black,
        Opacity = 0.3,
        InputTransparent = true,
        Stroke = Color.Black,
        StrokeThickness = 1,
        CornerRadius = 10
      };
      // The backdrop is input-transparent, so touches pass through it.
      rl.Children.Add(roundedBoxView,
          Constraint.Constant(0), //left
          Constraint.Constant(0), //top
                      Constraint.RelativeToParent((parent) => { return ScreenBuilderPage.layoutWidth; }), //width
          Constraint.RelativeToParent((parent) => { return buttonLayout.Height + 15; }) //+15 to overflow 5 margin each side
      );

      // The grid is inset 5 from the left and top and made 10 narrower than layoutWidth, leaving a
      // 5 margin on each side inside the backdrop.
      rl.Children.Add(buttonsGrid,
          Constraint.Constant(5),
          Constraint.Constant(5),
          Constraint.RelativeToParent((parent) => { return (ScreenBuilderPage.layoutWidth - 10); }),
                      Constraint.RelativeToParent((parent) => { return buttonLayout.Height; }) //buttonlayout.Height
                );

      Content = rl;

    }

    protected override void OnParentSet()
    {
      base.OnParentSet();
      // Reads the static layoutWidth when the view is attached to a parent, not when it is
      // constructed.
      buttonsGrid.WidthRequest = ScreenBuilderPage.layoutWidth;
    }

    void AddButtons()
    {
      foreach (ButtonLocation buttLoc in buttonLayout.Buttons)
      {
        // Right and Bottom are exclusive, so Left 0 and Right 2 spans the first two columns.
        buttonsGrid.Children.Add(FakeButton(buttLoc.Type), buttLoc.Left, buttLoc.Right, buttLoc.Top, buttLoc.Bottom);
      }
    }

    /// <summary>
    /// Text defaults to the scene-recall caption, so any type not listed keeps it. ToggleOnOff gets
    /// an empty label, and ToggleOrbits shows an image instead of the label.
    /// </summary>
    RelativeLayout FakeButton(AppButton.ButtonType buttType)
    {
      RoundedBoxView roundedBoxView = new RoundedBoxView
      {
        Color = AppData.ButtonColor,
        Stroke = Color.White,
        StrokeThickness = 2,
        CornerRadius = 10,
        InputTransparent = true,
      };
      string text = AppResources.SceneRecallTxt;
      if (buttType == AppButton.ButtonType.Off)
      {
        text = AppResources.OffTxt;
      }
      else if (buttType == AppButton.ButtonType.RaiseLevel)
      {
        text = "△";
      }
      else if (buttType == AppButton.ButtonType.LowerLevel)
      {
        text = "▽";
      }
      else if (buttType == AppButton.ButtonType.ToggleOrbits)
      {
        text = "";
      }
      else if (buttType == AppButton.ButtonType.ToggleOnOff)
      {
        text = "";
      }
      Label label = new Label
      {
        Text = text,
        TextColor = Color.White,
        BackgroundColor = Color.Transparent,
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalTextAlignment = TextAlignment.Center,
        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
        InputTransparent = true
      };
      RelativeLayout flayout = new RelativeLayout();
      // The box has a fixed height of 50, while the label or image stretches to the parent's full
      // height.
      flayout.Children.Add(roundedBoxView,
          Constraint.Constant(0), //left
          Constraint.Constant(0), //top
          Constraint.RelativeToParent((parent) => { return parent.Width; }), //width
                      Constraint.Constant(50) //height
      );
      if (buttType == AppButton.ButtonType.ToggleOrbits)
      {
        Image imageToggleOrbits = new Image { Source = "lvlThumbnail.png" };
        flayout.Children.Add(imageToggleOrbits,
            Constraint.Constant(0), //left
            Constraint.Constant(0), //top
                        Constraint.RelativeToParent((parent) => { return parent.Width; }), //width
                        Constraint.RelativeToParent((parent) => { return parent.Height; })
        );
      }
      else
      {
        flayout.Children.Add(label,
            Constraint.Constant(0), //left
            Constraint.Constant(0), //top
                        Constraint.RelativeToParent((parent) => { return parent.Width; }), //width
                        Constraint.RelativeToParent((parent) => { return parent.Height; })
        );
      }

      return flayout;
    }

  }

}
