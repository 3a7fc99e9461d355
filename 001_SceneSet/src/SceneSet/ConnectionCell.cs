/*
 * Defines the row shown for each connection choice: an icon in the left fifth, and a title above a
 * description in the remaining four fifths, all in white text. Every visual value is bound by
 * property name to a ConnectionInfo item, so renaming those properties leaves the matching parts
 * of the row empty.
 */
using Xamarin.Forms;
using SceneSet;

namespace SceneSet
{
	class ConnectionCell : ViewCell
	{
		public ConnectionCell()
		{
			var image = new Image
			{
				HeightRequest = 72,
				WidthRequest = 72,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			image.SetBinding(Image.SourceProperty, "Image");
			image.SetBinding(VisualElement.BackgroundColorProperty, "ImageBackgroundColor");


			var titleLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				TextColor = Color.White
			};
			titleLabel.SetBinding(Label.TextProperty, "Title");
			var descriptionLabel = new Label
			{
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
				TextColor = Color.White
			};
			descriptionLabel.SetBinding(Label.TextProperty, "Description");

			var stackLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Children = { titleLabel, descriptionLabel },
			};
			stackLayout.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

			var grid = new Grid
			{
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.StartAndExpand,
				Padding = 5,
				Children =
				{

					{ image, 0, 1, 0, 1 },
					{ stackLayout, 1, 2, 0, 1 }
				},
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
				},
				RowDefinitions =
				{
					new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
				}				
			};
			// The grid and the inner stack both bind BackgroundColor, so the whole row, padding
			// included, shares one colour while the icon keeps its darker ImageBackgroundColor.
			grid.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

			View = grid;
		}
	}
}
