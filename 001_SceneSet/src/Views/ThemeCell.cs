using Xamarin.Forms;

namespace SceneSet
{
    /// <summary>
    /// Row of the ThemeView: the theme's gradient.
    /// </summary>
    class ThemeCell : ViewCell
    {
        public ThemeCell()
        {
            var gradientImage = new Image { Aspect = Aspect.AspectFill };
            gradientImage.SetBinding(Image.SourceProperty, "GradientImage");

            var themeLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            themeLayout.Children.Add(gradientImage,
                Constraint.Constant(5),
                Constraint.Constant(5),
                Constraint.RelativeToParent(parent => { return parent.Width - 10; }),
                Constraint.RelativeToParent(parent => { return parent.Width - 10; })
            );

            View = themeLayout;
        }
    }
}
