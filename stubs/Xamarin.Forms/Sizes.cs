// Stand-in for Xamarin.Forms: the layout arithmetic (how big each view wants to be, where the layouts put their
// children), so that views drawn by renderers get a size close to the one a phone gives them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>
    /// Estimates how big views want to be and where layouts put their children, using arithmetic on
    /// text length, font size and fixed defaults instead of native measurement. Height and Width
    /// recurse through stacks, grids, scroll and content views. Stack, GridLayout, Absolute and
    /// Rows then call Layout on each child with rectangles built from those estimates. Tracks sizes
    /// a grid's rows from column widths that it computes first.
    /// </summary>
    internal static class Sizes
    {
        public const double Row = 48;

        /// <summary>The height a view wants when it is width wide.</summary>
        public static double Height(VisualElement v, double width)
        {
            if (v.HeightRequest >= 0)
                return v.HeightRequest;
            var pad = (v as Layout)?.Padding ?? default(Thickness);
            double inner = Math.Max(0, width - pad.HorizontalThickness);
            double h;
            switch (v)
            {
                case StackLayout stack:
                    var kids = Visible(stack.Children).ToList();
                    h = stack.Orientation == StackOrientation.Vertical
                        ? kids.Sum(c => Height(c, Width(c, inner)) + c.Margin.VerticalThickness) + Math.Max(0, kids.Count - 1) * stack.Spacing
                        : kids.Select(c => Height(c, Width(c, inner)) + c.Margin.VerticalThickness).DefaultIfEmpty(0).Max();
                    break;
                case Grid grid:
                    h = Tracks(grid, true, inner, -1).Sum() + Math.Max(0, RowCount(grid) - 1) * grid.RowSpacing;
                    break;
                case ScrollView scroll:
                    h = scroll.Content == null ? 0 : Height(scroll.Content, inner);
                    break;
                case ContentView content:
                    h = content.Content == null ? 0 : Height(content.Content, inner) + content.Content.Margin.VerticalThickness;
                    break;
                case Layout layout:
                    h = Visible(layout.HostChildren).Select(c => Height(c, inner)).DefaultIfEmpty(0).Max();
                    break;
                case ListView list:
                    h = list.Rows.Sum(r => RowHeight(r, list.RowHeight, inner)) + Headers(list).Sum(c => Height(c, inner));
                    break;
                case TableView table:
                    h = table.HostChildren.OfType<Cell>().Sum(c => RowHeight(c, table.RowHeight, inner)) + table.Root.Count * 32;
                    break;
                case Label label:
                    var text = label.Text ?? "";
                    // Text height is only estimated here: each character takes 0.55 of the font
                    // size in width and each wrapped line takes 1.4 font sizes in height, whereas
                    // Forms has the platform renderer measure the text.
                    double chars = Math.Max(1, inner / (label.FontSize * 0.55));
                    h = Math.Max(1, text.Split('\n').Sum(l => Math.Ceiling(Math.Max(1, l.Length) / chars))) * label.FontSize * 1.4;
                    break;
                // Images get a fixed 40 high whatever their source, whereas Forms sizes them from
                // the loaded image.
                case Image _:
                    h = 40;
                    break;
                // Any other view, such as a button, entry or switch, gets a fixed 48 high here
                // instead of the height the platform measures.
                default:
                    h = Row;
                    break;
            }
            return h + pad.VerticalThickness;
        }

        /// <summary>The width a view wants when there is available room.</summary>
        public static double Width(VisualElement v, double available)
        {
            if (v.WidthRequest >= 0)
                return v.WidthRequest;
            switch (v)
            {
                case Label label:
                    // Label width grows in a straight line with character count here, not from
                    // platform text measurement.
                    return Math.Min(available, (label.Text ?? "").Length * label.FontSize * 0.55 + 4);
                case Button button:
                    return Math.Min(available, Math.Max(Row, (button.Text ?? "").Length * button.FontSize * 0.6 + 32));
                case Image _:
                case Switch _:
                    return Math.Min(available, Row);
                case InputView input:
                    return Math.Min(available, Math.Max(80, ((input.Text ?? "").Length + 2) * input.FontSize * 0.6));
                case StackLayout stack when stack.Orientation == StackOrientation.Vertical:
                    return Math.Min(available, Visible(stack.Children).Select(c => Width(c, available) + c.Margin.HorizontalThickness).DefaultIfEmpty(0).Max() + stack.Padding.HorizontalThickness);
                case ContentView content when content.Content != null && !(content is ScrollView):
                    return Math.Min(available, Width(content.Content, available) + content.Content.Margin.HorizontalThickness + content.Padding.HorizontalThickness);
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    var kids = Visible(stack.Children).ToList();
                    return Math.Min(available, kids.Sum(c => Width(c, available) + c.Margin.HorizontalThickness) + Math.Max(0, kids.Count - 1) * stack.Spacing + stack.Padding.HorizontalThickness);
                default:
                    return available;
            }
        }

        public static double RowHeight(Cell cell, int rowHeight, double width)
        {
            if (cell.Height > 0)
                return cell.Height;
            if (rowHeight > 0)
                return rowHeight;
            return cell is ViewCell vc && vc.View != null ? Math.Max(Row, Height(vc.View, width)) : Row;
        }

        static IEnumerable<View> Visible(IEnumerable<Element> children) => children.OfType<View>().Where(c => c.IsVisible);

        static IEnumerable<View> Headers(ListView list) => new[] { list.Header, list.Footer }.OfType<View>();

        /// <summary>A list's or table's rows, one under the other.</summary>
        public static void Rows(IEnumerable<Cell> cells, int rowHeight, double width, double y)
        {
            foreach (var cell in cells)
            {
                double h = RowHeight(cell, rowHeight, width);
                if (cell is ViewCell vc && vc.View != null)
                    vc.View.Layout(new Rectangle(0, y, width, h));
                y += h;
            }
        }

        public static void Stack(StackLayout stack, double width, double height)
        {
            var pad = stack.Padding;
            var kids = Visible(stack.Children).ToList();
            bool vertical = stack.Orientation == StackOrientation.Vertical;
            double room = (vertical ? height - pad.VerticalThickness : width - pad.HorizontalThickness) - Math.Max(0, kids.Count - 1) * stack.Spacing;
            double inner = vertical ? width - pad.HorizontalThickness : height - pad.VerticalThickness;
            var sizes = kids.Select(c => vertical ? Height(c, Width(c, inner)) + c.Margin.VerticalThickness : Width(c, room) + c.Margin.HorizontalThickness).ToList();
            // side by side, children that want more than the row holds share it
            if (!vertical && sizes.Sum() > room && sizes.Sum() > 0)
                sizes = sizes.Select(w => w * Math.Max(0, room) / sizes.Sum()).ToList();
            int expanders = kids.Count(c => Expands(c, vertical));
            double extra = Math.Max(0, room - sizes.Sum());
            double pos = vertical ? pad.Top : pad.Left;
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                double size = sizes[i] + (Expands(c, vertical) && expanders > 0 ? extra / expanders : 0);
                var m = c.Margin;
                if (vertical)
                {
                    double w = c.HorizontalOptions.Alignment == LayoutAlignment.Fill ? inner - m.HorizontalThickness : Width(c, inner - m.HorizontalThickness);
                    c.Layout(new Rectangle(pad.Left + m.Left + Align(c.HorizontalOptions, inner - m.HorizontalThickness, w), pos + m.Top, w, size - m.VerticalThickness));
                }
                else
                {
                    double h = c.VerticalOptions.Alignment == LayoutAlignment.Fill ? inner - m.VerticalThickness : Math.Min(inner, Height(c, size));
                    c.Layout(new Rectangle(pos + m.Left, pad.Top + m.Top + Align(c.VerticalOptions, inner - m.VerticalThickness, h), size - m.HorizontalThickness, h));
                }
                pos += size + stack.Spacing;
            }
        }

        /* a relative or absolute layout places its children against its own size: as in Forms, it takes the room there is */
        static bool Expands(View c, bool vertical)
        {
            return (vertical ? c.VerticalOptions : c.HorizontalOptions).Expands ||
                ((c is RelativeLayout || c is AbsoluteLayout) && (vertical ? c.HeightRequest : c.WidthRequest) < 0);
        }

        static double Align(LayoutOptions options, double room, double size)
        {
            switch (options.Alignment)
            {
                case LayoutAlignment.Center: return Math.Max(0, (room - size) / 2);
                case LayoutAlignment.End: return Math.Max(0, room - size);
                default: return 0;
            }
        }

        static int RowCount(Grid grid) => Math.Max(grid.RowDefinitions.Count, grid.Children.Select(c => Grid.GetRow(c) + Grid.GetRowSpan(c)).DefaultIfEmpty(1).Max());

        static int ColumnCount(Grid grid) => Math.Max(grid.ColumnDefinitions.Count, grid.Children.Select(c => Grid.GetColumn(c) + Grid.GetColumnSpan(c)).DefaultIfEmpty(1).Max());

        /// <summary>The sizes of a grid's rows (or columns): absolute, auto from the children, star sharing the rest
        /// (with no size given, star rows are as tall as their children).</summary>
        static double[] Tracks(Grid grid, bool rows, double width, double room)
        {
            int n = rows ? RowCount(grid) : ColumnCount(grid);
            var lengths = Enumerable.Range(0, n).Select(i => rows
                ? (i < grid.RowDefinitions.Count ? grid.RowDefinitions[i].Height : GridLength.Star)
                : (i < grid.ColumnDefinitions.Count ? grid.ColumnDefinitions[i].Width : GridLength.Star)).ToArray();
            var sizes = new double[n];
            double[] columns = rows ? Tracks(grid, false, width, width) : null;
            for (int i = 0; i < n; i++)
            {
                if (lengths[i].IsAbsolute)
                    sizes[i] = lengths[i].Value;
                else if (lengths[i].IsAuto || room < 0)
                    sizes[i] = Visible(grid.Children).Where(c => (rows ? Grid.GetRow(c) : Grid.GetColumn(c)) == i && (rows ? Grid.GetRowSpan(c) : Grid.GetColumnSpan(c)) == 1)
                        .Select(c => rows ? Height(c, Span(columns, Grid.GetColumn(c), Grid.GetColumnSpan(c))) : Width(c, width)).DefaultIfEmpty(0).Max();
            }
            if (room >= 0)
            {
                double spacing = Math.Max(0, n - 1) * (rows ? grid.RowSpacing : grid.ColumnSpacing);
                double rest = Math.Max(0, room - spacing - sizes.Where((s, i) => !lengths[i].IsStar).Sum());
                double stars = lengths.Where(l => l.IsStar).Sum(l => l.Value);
                for (int i = 0; i < n; i++)
                    if (lengths[i].IsStar)
                        sizes[i] = stars > 0 ? rest * lengths[i].Value / stars : 0;
            }
            return sizes;
        }

        static double Span(double[] tracks, int start, int span) => tracks.Skip(start).Take(span).Sum();

        public static void GridLayout(Grid grid, double width, double height)
        {
            var pad = grid.Padding;
            double w = width - pad.HorizontalThickness, h = height - pad.VerticalThickness;
            var columns = Tracks(grid, false, w, w);
            var rows = Tracks(grid, true, w, h);
            foreach (var c in grid.Children)
            {
                int col = Grid.GetColumn(c), row = Grid.GetRow(c), cs = Grid.GetColumnSpan(c), rs = Grid.GetRowSpan(c);
                double x = pad.Left + columns.Take(col).Sum() + col * grid.ColumnSpacing;
                double y = pad.Top + rows.Take(row).Sum() + row * grid.RowSpacing;
                double cw = Span(columns, col, cs) + (cs - 1) * grid.ColumnSpacing, ch = Span(rows, row, rs) + (rs - 1) * grid.RowSpacing;
                var m = c.Margin;
                c.Layout(new Rectangle(x + m.Left, y + m.Top, Math.Max(0, (c.WidthRequest >= 0 ? Math.Min(c.WidthRequest, cw) : cw) - m.HorizontalThickness),
                    Math.Max(0, (c.HeightRequest >= 0 ? Math.Min(c.HeightRequest, ch) : ch) - m.VerticalThickness)));
            }
        }

        public static void Absolute(AbsoluteLayout layout, double width, double height)
        {
            foreach (var c in layout.Children)
            {
                var b = AbsoluteLayout.GetLayoutBounds(c);
                var f = AbsoluteLayout.GetLayoutFlags(c);
                double w = b.Width < 0 ? Width(c, width) : f.HasFlag(AbsoluteLayoutFlags.WidthProportional) ? b.Width * width : b.Width;
                double h = b.Height < 0 ? Height(c, w) : f.HasFlag(AbsoluteLayoutFlags.HeightProportional) ? b.Height * height : b.Height;
                double x = f.HasFlag(AbsoluteLayoutFlags.XProportional) ? b.X * (width - w) : b.X;
                double y = f.HasFlag(AbsoluteLayoutFlags.YProportional) ? b.Y * (height - h) : b.Y;
                c.Layout(new Rectangle(x, y, w, h));
            }
        }
    }
}
