/*
 * Lists the group pages from AppData.GroupPages inside a rounded, semi-transparent panel and
 * reports a chosen page by its ID through OnGroupPageSelected. Each row is a PageCell bound to one
 * item, and HasUnevenRows lets each row size to its own content.
 */
using System;

using Xamarin.Forms;

namespace SceneSet {
    public class PagesView : ContentView {

        /// <summary>
        /// Carries the ID of the selected group page.
        /// </summary>
        public class GroupPagesSelection : EventArgs {

            public GroupPagesSelection(long groupPageID) {
                GroupPageID = groupPageID;
            }

            public long GroupPageID { get; private set; }
        }

        public ListView listView;

        public event EventHandler<GroupPagesSelection> OnGroupPageSelected;

        public PagesView() {

            var backPanel = new RoundedBoxView {
                Color = Color.Black,
                Opacity = 0.30,
                InputTransparent = true,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            listView = new ListView {
                BackgroundColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
            };

            listView.ItemsSource = AppData.GroupPages;
            listView.ItemTemplate = new DataTemplate(typeof(PageCell));

            // A selection whose item is not a GroupPage, or that has no subscriber, raises
            // nothing. Exceptions thrown by handlers are swallowed.
            listView.ItemSelected += (sender, e) => {
                try {
                    var ge = e.SelectedItem as GroupPage;

                    if (ge != null && OnGroupPageSelected != null)
                        OnGroupPageSelected(this, new GroupPagesSelection(ge.ID));
                }

                catch (Exception) {
                }

                // Clearing the selection lets the same row be picked again. The ItemSelected event
                // this triggers has a null item, which the check above ignores.
                listView.SelectedItem = null;
            };

            listView.Header = new Label { HeightRequest = 0 };
            listView.Footer = new Label { HeightRequest = 0 };

            var relativeLayout = new RelativeLayout();

            // Null X and Y place the panel at the origin, and it fills the parent.
            relativeLayout.Children.Add(backPanel,
                null,
                null,
                Constraint.RelativeToParent(parent => { return parent.Width; }),
                Constraint.RelativeToParent(parent => { return parent.Height; })
            );

            // The list is inset 5 from each side of the panel. In a 320 by 480 view it is placed
            // at (5, 5) with a size of 310 by 470.
            relativeLayout.Children.Add(listView,
                Constraint.RelativeToView(backPanel, (parent, sibling) => { return sibling.X + 5; }),
                Constraint.RelativeToView(backPanel, (parent, sibling) => { return sibling.Y + 5; }),
                Constraint.RelativeToView(backPanel, (parent, sibling) => { return sibling.Width - 10; }),
                Constraint.RelativeToView(backPanel, (parent, sibling) => { return sibling.Height - 10; })
            );

            Content = relativeLayout;
        }
    }
}
