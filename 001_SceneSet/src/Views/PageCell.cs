/*
 * Row template for the group-page list. It draws a square gradient image, a square picture over
 * it, and a name label on a dark rounded backing. All three views are bound by name to properties
 * of the row's binding context: GradientImage, BackgroundImage and GroupName.
 */
using Xamarin.Forms;

namespace SceneSet {
    class PageCell : ViewCell {

        public PageCell() {

            var backgroundImage = new Image { Aspect = Aspect.AspectFit };
            backgroundImage.SetBinding(Image.SourceProperty, "GradientImage");

            var image = new Image { Aspect = Aspect.AspectFill };
            image.SetBinding(Image.SourceProperty, "BackgroundImage");

            var textBackPanel = new RoundedBoxView {
                Color = Color.Black,
                Opacity = 0.30,
                InputTransparent = true,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10
            };

            var nameLabel = new Label {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            nameLabel.SetBinding(Label.TextProperty, "GroupName");

            var pageLayout = new RelativeLayout {
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The height also uses the parent's width, so both images are squares inset 5 from
            // each side. A 300-wide row gives 290 by 290 images at (5, 5).
            pageLayout.Children.Add(backgroundImage,
                Constraint.Constant(5),
                Constraint.Constant(5),
                Constraint.RelativeToParent(parent => { return parent.Width - 10; }),
                Constraint.RelativeToParent(parent => { return parent.Width - 10; })
            );

            // Added after the gradient so it draws on top. It uses AspectFill to crop into the
            // square, while the gradient uses AspectFit.
            pageLayout.Children.Add(image,
                Constraint.Constant(5),
                Constraint.Constant(5),
                Constraint.RelativeToParent(parent => { return parent.Width - 10; }),
                Constraint.RelativeToParent(parent => { return parent.Width - 10; })
            );

            // The backing panel tracks the label, extending 3 beyond it left and right and 2 above
            // and below. With the label at (10, 10) in a 300-wide row, the panel sits at (7, 8)
            // and is 286 wide. It is added before the label so the text draws over it.
            pageLayout.Children.Add(textBackPanel,
                Constraint.RelativeToView(nameLabel, (parent, sibling) => { return sibling.X - 3; }),
                Constraint.RelativeToView(nameLabel, (parent, sibling) => { return sibling.Y - 2; }),
                Constraint.RelativeToView(nameLabel, (parent, sibling) => { return sibling.Width + 6; }),
                Constraint.RelativeToView(nameLabel, (parent, sibling) => { return sibling.Height + 4; })
            );

            // A null height lets the label take its own text height, which the backing panel above
            // follows.
            pageLayout.Children.Add(nameLabel,
                 Constraint.Constant(10),
                 Constraint.Constant(10),
                 Constraint.RelativeToParent(parent => { return parent.Width - 20; }),
                 null
            );

            View = pageLayout;
        }
    }
}
