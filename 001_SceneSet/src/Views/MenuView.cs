/*
 * Shows a vertical column of buttons on a rounded, semi-transparent dark panel and reports which
 * one was clicked through MenuEvent. Assigning MenuItems rebuilds the whole content. Each entry's
 * key becomes a button caption, and its integer value is stored in the button's StyleId and comes
 * back as MenuEventArgs.MenuID. Until MenuItems is set the view has no content, because only
 * Populate assigns it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace SceneSet {

    public class MenuView : ContentView {
        /// <summary>
        /// Carries the integer value of the dictionary entry whose button was clicked.
        /// </summary>
        public class MenuEventArgs : EventArgs {

            public MenuEventArgs(int menuID) {
                MenuID = menuID;
            }

            public int MenuID { get; private set; }
        }

        public event EventHandler<MenuEventArgs> MenuEvent;

        RoundedBoxView backPanel;
        StackLayout menuOptionsLayout;

        Dictionary<string, int> menuItems;

        /// <summary>
        /// The setter always rebuilds the menu. Changing the menu therefore means assigning a
        /// dictionary again; editing the current one in place does not update the buttons.
        /// </summary>
        public Dictionary<string, int> MenuItems {
            get { return menuItems; }
            set {
                menuItems = value;
                Populate();
            }
        }

        /// <summary>
        /// The panel is created once here and reused by every Populate call. InputTransparent lets
        /// touches pass through it to the buttons.
        /// </summary>
        public MenuView() {
            backPanel = new RoundedBoxView {
                Color = Color.Black,
                Opacity = 0.30,
                InputTransparent = true,
                Stroke = Color.Black,
                StrokeThickness = 1,
                CornerRadius = 10,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
        }

        void Populate() {

            StackLayout optionsLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            menuOptionsLayout = optionsLayout;

            if (MenuItems != null) {

                foreach (var kvp in MenuItems) {

                    // Entries whose value is 0 get no button, so this list never reports 0 as a
                    // menu ID.
                    if (kvp.Value != 0) {

                        // StyleId holds the ID as text so the shared click handler can recover it
                        // without a lookup table.
                        Button itemBtn = new Button {
                            Text = kvp.Key,
                            BackgroundColor = AppData.ButtonColor,
                            BorderWidth = 0,
                            StyleId = kvp.Value.ToString()
                        };

                        itemBtn.Clicked += itemBtn_Clicked;

                        optionsLayout.Children.Add(itemBtn);
                    }
                }
            }

            var relativeLayout = new RelativeLayout();

            // The panel's size follows the options column: its width is the column width plus
            // twice its X offset, and its height is the column height plus twice its Y offset.
            // With the column placed at (15, 5) below, a 200 by 120 column gets a 230 by 130
            // panel, leaving equal margins on both sides.
            relativeLayout.Children.Add(backPanel,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToView(menuOptionsLayout, (parent, sibling) => { return sibling.Width + (sibling.X * 2); }),
                Constraint.RelativeToView(menuOptionsLayout, (parent, sibling) => { return sibling.Height + (sibling.Y * 2); })
            );

            // Added after the panel so the buttons are drawn on top of it. Null width and height
            // leave the column at its own requested size.
            relativeLayout.Children.Add(menuOptionsLayout, Constraint.Constant(15), Constraint.Constant(5), null, null);

            Content = relativeLayout;
        }

        /// <summary>
        /// Raises MenuEvent only when a handler is attached. If StyleId does not parse as an
        /// integer, the exception is swallowed and no event is raised.
        /// </summary>
        void itemBtn_Clicked(object sender, EventArgs e) {

            if (MenuEvent != null) {

                if (sender is Button itemBtn) {

                    try {
                        int itemId = System.Convert.ToInt32(itemBtn.StyleId);
                        MenuEvent.Invoke(this, new MenuEventArgs(itemId));
                    }
                    catch (Exception) {
                    }
                }
            }
        }

        /// <summary>
        /// Works like the button handler, but for a Label sender. The label turns blue while the
        /// handlers run and goes back to white only if parsing and the handlers finish without
        /// throwing.
        /// </summary>
        void menuItem_Tapped(object sender, EventArgs e) {

            if (MenuEvent != null) {
                if (sender is Label lb) {

                    lb.TextColor = Color.Blue;

                    try {
                        int itemId = System.Convert.ToInt32(lb.StyleId);
                        MenuEvent.Invoke(this, new MenuEventArgs(itemId));
                        lb.TextColor = Color.White;
                    }
                    catch (Exception) {
                    }
                }
            }
        }
    }
}
