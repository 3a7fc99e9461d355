// The phone, in text: starts SceneSet's MainActivity, prints the shown page after every step and plays the user's
// commands (see README). It holds no app logic.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Views;
using SceneSet.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Xamarin.Forms.View;

namespace SceneSet.Launcher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // UTF-8 output lets non-ASCII page text print as it is.
            Console.OutputEncoding = Encoding.UTF8;
            // closing the app ends its process, as Android does, with whatever threads the app left running
            Environment.Exit(new Phone(Console.Out).Run(Console.In, args));
            // Never reached, because Environment.Exit does not return.
            return 0;
        }
    }

    /// <summary>
    /// Holds state between commands: numbered maps the numbers on the last printed screen to
    /// elements, and inBackground records whether SceneSet was sent away by home or back.
    /// </summary>
    public class Phone
    {
        /// <summary>
        /// Printed for any verb the switch below does not know.
        /// </summary>
        const string Usage = "commands: tap N | type N TEXT | toggle N | pick N ITEM | answer TEXT | touch N down|move|up X Y | hold N SECONDS | back | home | wait SECONDS | quit";

        readonly TextWriter output;
        /// <summary>
        /// Index n-1 holds the element printed as [n]. The list is rebuilt on every print, so
        /// numbers always refer to the latest screen.
        /// </summary>
        readonly List<Element> numbered = new List<Element>();
        MainActivity activity;
        bool inBackground;

        public Phone(TextWriter output)
        {
            this.output = output;
        }

        public int Run(TextReader input, string[] args)
        {
            Host.AttachMainThread();
            Host.UnhandledException += e => output.WriteLine("CRASH: " + e);
            var intent = new Intent(Intent.ActionMain);
            // --tablet switches the form-factor idiom. --open PATH starts the app with a VIEW
            // intent on that file's full path, as if another app had opened it. An --open with
            // nothing after it, and any other argument, is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--tablet")
                    Host.Idiom = TargetIdiom.Tablet;
                else if (args[i] == "--open" && i + 1 < args.Length)
                    intent = new Intent(Intent.ActionView, Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(args[++i]))));
            }
            // Create, Start, Resume follows the order Android uses to launch an activity.
            activity = new MainActivity { Intent = intent };
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            Settle();
            PrintScreen();
            string line;
            // Runs until end of input or quit. Blank lines are skipped without reprinting the
            // screen.
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line == "quit")
                    break;
                // A failing command prints its message and the loop goes on; the screen is
                // reprinted either way.
                try
                {
                    Execute(line);
                }
                catch (Exception e)
                {
                    output.WriteLine("error: " + e.Message);
                }
                Settle();
                PrintScreen();
            }
            // When SceneSet is already in the background it has been paused and stopped, so this
            // is not done twice.
            if (!inBackground)
            {
                activity.PerformPause();
                activity.PerformStop();
            }
            Host.RunPending();
            return 0;
        }

        static void Settle()
        {
            // A short run after each step so work queued by the command can show on the next
            // screen.
            Host.Run(TimeSpan.FromMilliseconds(150));
        }

        void Execute(string line)
        {
            // At most three parts, so the text in "type 3 hello world" stays whole as "hello
            // world".
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0];
            // Any command first brings the app back; "open" does only that, and other verbs then
            // run as usual.
            if (inBackground)
            {
                // the user opens SceneSet again
                inBackground = false;
                activity.PerformStart();
                activity.PerformResume();
                Host.RunPending();
                if (verb == "open")
                    return;
            }
            // an open dialog covers the page, as on a phone
            if (Host.Dialogs.Count > 0 && verb != "answer" && verb != "wait" && verb != "home")
                throw new ArgumentException("a dialog is open: answer it first");
            switch (verb)
            {
                case "tap":
                    Tap(Find(parts));
                    break;
                case "type":
                    Type(Find(parts), parts.Length > 2 ? parts[2] : "");
                    break;
                case "toggle":
                    Toggle(Find(parts));
                    break;
                case "pick":
                    Pick(Find(parts), parts.Length > 2 ? parts[2] : "");
                    break;
                case "answer":
                    // "answer " is seven characters, so "answer Yes" gives "Yes", and a bare
                    // "answer" passes null.
                    Answer(line.Length > 6 ? line.Substring(7).TrimStart() : null);
                    break;
                case "touch":
                    Touch(line);
                    break;
                case "hold":
                    // Invariant culture means seconds are written with a dot, as in 1.5.
                    Hold(Find(parts), double.Parse(parts[2], CultureInfo.InvariantCulture));
                    break;
                case "back":
                    Back();
                    break;
                case "home":
                    // Same effect as back on the root page: pause, stop, and mark the app as in
                    // the background.
                    activity.PerformPause();
                    activity.PerformStop();
                    inBackground = true;
                    output.WriteLine("(SceneSet is in the background; any command opens it again)");
                    break;
                case "wait":
                    Host.Run(TimeSpan.FromSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture)));
                    break;
                default:
                    output.WriteLine(Usage);
                    break;
            }
            Host.RunPending();
        }

        Element Find(string[] parts)
        {
            // Numbers are 1-based, as printed.
            if (parts.Length < 2 || !int.TryParse(parts[1], out int n) || n < 1 || n > numbered.Count)
                throw new ArgumentException("no element with that number on the screen");
            return numbered[n - 1];
        }

        void Tap(Element element)
        {
            // Tries the cases in order: toolbar item, switch, rendered button, plain button, then
            // tap handlers up the parent chain, and last focus for a text input.
            if (element is ToolbarItem item)
            {
                item.Activate();
                return;
            }
            if (element is Switch sw)
            {
                sw.IsToggled = !sw.IsToggled;
                return;
            }
            if (element is VisualElement ve && Platform.GetRenderer(ve) != null && element is Button)
            {
                // Touches the centre of the button through its renderer, e.g. (100, 40) on a
                // 200x80 button. RunPending between down and up lets work queued by the press run
                // first.
                var (w, h) = Size(ve);
                Platform.Touch(ve, MotionEventActions.Down, w / 2, h / 2);
                Host.RunPending();
                Platform.Touch(ve, MotionEventActions.Up, w / 2, h / 2);
                return;
            }
            if (element is Button button)
            {
                button.SendPressed();
                button.SendReleased();
                button.SendClicked();
                return;
            }
            // the tap goes to the nearest view that takes taps, else to the row or cell it is in
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    foreach (var tgr in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tgr.SendTapped(v);
                    return;
                }
                if (e is Cell cell)
                {
                    if (cell.Parent is ListView list)
                        list.NotifyRowTapped(list.Rows.ToList().IndexOf(cell));
                    else
                        cell.SendTapped();
                    return;
                }
            }
            if (element is InputView input)
                input.Focus();
        }

        static void Type(Element element, string text)
        {
            // Given a row, it types into the first text input found among the row's descendants.
            var input = element as InputView ?? (element as Cell)?.HostChildren.SelectMany(Descendants).OfType<InputView>().FirstOrDefault();
            if (input == null)
                throw new ArgumentException("that is not a text entry");
            // Focus, set, complete or search, then unfocus: this mirrors keyboard entry, so
            // handlers tied to each step run.
            input.Focus();
            input.Text = text;
            (input as Entry)?.SendCompleted();
            (input as SearchBar)?.OnSearchButtonPressed();
            input.Unfocus();
        }

        static void Toggle(Element element)
        {
            // Descendants includes the element itself, so a row holding a switch flips that
            // switch. A SwitchCell with no switch view flips its On value.
            var sw = element as Switch ?? Descendants(element).OfType<Switch>().FirstOrDefault();
            if (sw != null)
                sw.IsToggled = !sw.IsToggled;
            else if (element is SwitchCell cell)
                cell.On = !cell.On;
            else
                throw new ArgumentException("that is not a switch");
        }

        static void Pick(Element element, string item)
        {
            var picker = element as Picker ?? Descendants(element).OfType<Picker>().FirstOrDefault();
            if (picker == null)
                throw new ArgumentException("that is not a picker");
            // Exact match first, then a case-insensitive one; with duplicate items the first wins.
            int index = picker.Items.IndexOf(item);
            if (index < 0)
                index = picker.Items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new ArgumentException("no such item: " + item);
            picker.SelectedIndex = index;
        }

        void Answer(string text)
        {
            // Only the newest dialog, the last in the list, is answered.
            var dialog = Host.Dialogs.LastOrDefault();
            if (dialog == null)
                throw new ArgumentException("nothing to answer");
            // For a choice dialog, the text must match one choice ignoring case, and that choice's
            // own spelling is passed on. Text dialogs get the text unchanged.
            if (!dialog.TakesText && text != null)
            {
                var choice = dialog.Choices.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                if (choice == null)
                    throw new ArgumentException("choose one of: " + string.Join(" | ", dialog.Choices));
                text = choice;
            }
            dialog.Answer(text);
        }

        void Touch(string line)
        {
            // Split fully, unlike in Execute, because X and Y are separate words; "touch N ACTION
            // X Y" needs all five.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5)
                throw new ArgumentException("touch N down|move|up X Y");
            var element = Find(parts) as VisualElement;
            // Any action word other than down or move counts as up.
            var action = parts[2] == "down" ? MotionEventActions.Down : parts[2] == "move" ? MotionEventActions.Move : MotionEventActions.Up;
            float x = float.Parse(parts[3], CultureInfo.InvariantCulture), y = float.Parse(parts[4], CultureInfo.InvariantCulture);
            if (element == null || !Platform.Touch(element, action, x, y))
                throw new ArgumentException("that view takes no touches");
        }

        void Hold(Element element, double seconds)
        {
            var ve = element as VisualElement;
            // Size gives (0, 0) for a non-visual element; the null check just after then rejects
            // it.
            var (w, h) = Size(ve);
            if (ve == null || !Platform.Touch(ve, MotionEventActions.Down, w / 2, h / 2))
                throw new ArgumentException("that view takes no touches");
            // Time passes while the finger stays down, so delayed work started by the press can
            // run before the up.
            Host.Run(TimeSpan.FromSeconds(seconds));
            Platform.Touch(ve, MotionEventActions.Up, w / 2, h / 2);
        }

        void Back()
        {
            // Back is offered first to a modal page, popped if it does not handle it, then to the
            // navigation stack, then to the page. If nobody takes it, the app goes to the
            // background.
            if (ModalHost.Top != Application.Current.MainPage)
            {
                if (!ModalHost.Top.SendBackButtonPressed())
                    ModalHost.Top.Navigation.PopModalAsync();
                return;
            }
            if (Application.Current.MainPage is NavigationPage nav && nav.HandleBack())
                return;
            if (Application.Current.MainPage.SendBackButtonPressed())
                return;
            activity.PerformPause();
            activity.PerformStop();
            inBackground = true;
            output.WriteLine("(SceneSet is in the background; any command opens it again)");
        }

        static (float, float) Size(VisualElement ve)
        {
            // Uses the native view's pixel size when a renderer exists, else the Forms layout
            // size.
            var view = ve == null ? null : Platform.GetRenderer(ve)?.View;
            if (view != null)
                return (view.Width, view.Height);
            return ve == null ? (0, 0) : ((float)ve.Width, (float)ve.Height);
        }

        /// <summary>
        /// Depth-first, with the element itself before its children.
        /// </summary>
        static IEnumerable<Element> Descendants(Element e)
        {
            yield return e;
            foreach (var c in e.HostChildren)
                foreach (var d in Descendants(c))
                    yield return d;
        }

        #region screen

        void PrintScreen()
        {
            numbered.Clear();
            var sb = new StringBuilder();
            // A backgrounded app shows no page, only dialogs and notices.
            if (!inBackground && Application.Current?.MainPage != null)
            {
                var root = ModalHost.Top;
                var page = root.ShownPage;
                sb.AppendLine($"== {page.Title} ({page.GetType().Name}) ==");
                // Printing from the flyout page shows both the menu and the detail page.
                if (root is FlyoutPage || page.Parent is FlyoutPage)
                    PrintElement(page.Parent is FlyoutPage fp ? fp : root, sb, 0);
                else
                    PrintElement(page, sb, 0);
            }
            foreach (var dialog in Host.Dialogs)
                sb.AppendLine("dialog: " + dialog);
            foreach (var notice in Host.TakeNotices())
                sb.AppendLine("notice: " + notice);
            sb.Append("> ");
            output.WriteLine(sb.ToString());
            output.Flush();
        }

        /// <summary>
        /// Adds the element and returns its 1-based label, so printing order sets the numbers.
        /// </summary>
        string Number(Element e)
        {
            numbered.Add(e);
            return $"[{numbered.Count}]";
        }

        /// <summary>
        /// Non-visual elements, such as cells and toolbar items, count as shown.
        /// </summary>
        static bool Shown(Element e) => !(e is VisualElement ve) || (ve.IsVisible && ve.Opacity > 0 && OnScreen(ve));

        /// <summary>False for a view slid wholly off the side of its page (TranslateTo), as a drawer out of sight.</summary>
        static bool OnScreen(VisualElement ve)
        {
            double left = 0;
            Element e = ve;
            // Sums X plus TranslationX up to the page. A 250-wide drawer at X 0 moved by -250 ends
            // at 0, so it counts as off screen.
            for (; e is VisualElement v && !(e is Page); e = e.Parent)
                left += v.X + v.TranslationX;
            // With no enclosing page, or a width still zero before layout, the view counts as on
            // screen.
            return !(e is Page page) || ve.Width <= 0 || page.Width <= 0 || (left < page.Width && left + ve.Width > 0);
        }

        static bool Tappable(Element e) => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        void PrintElement(Element e, StringBuilder sb, int depth)
        {
            // A hidden element hides its whole subtree, and none of it is numbered.
            if (!Shown(e))
                return;
            string pad = new string(' ', depth * 2);
            switch (e)
            {
                case ToolbarItem item:
                    sb.AppendLine($"{pad}{Number(e)} toolbar: {item.Text}");
                    return;
                case Cell cell:
                    // One number for the whole row, plus separate numbers for inputs inside it.
                    sb.AppendLine($"{pad}{Number(e)} row: {Summary(cell)}");
                    foreach (var c in cell.HostChildren)
                        PrintInteractive(c, sb, depth + 1);
                    return;
                case Label label:
                    var text = label.Text;
                    // Empty labels get no line and no number.
                    if (!string.IsNullOrEmpty(text))
                        sb.AppendLine($"{pad}{Number(e)} {(Tappable(e) ? "tap " : "")}label: {text}");
                    return;
                case Button button:
                    var icon = (button.ImageSource as FileImageSource)?.File;
                    sb.AppendLine($"{pad}{Number(e)} button: {button.Text}{(string.IsNullOrEmpty(icon) ? "" : $" ({icon})")}{Colour(button.BackgroundColor)}{(button.IsEnabled ? "" : " (disabled)")}");
                    return;
                case ProgressBar bar:
                    // Progress runs from 0 to 1, so 0.42 prints as 42%.
                    sb.AppendLine($"{pad}{Number(e)} progress: {bar.Progress * 100:0}%");
                    return;
                case SearchBar search:
                    sb.AppendLine($"{pad}{Number(e)} search: '{search.Text}' ({search.Placeholder})");
                    return;
                case InputView input:
                    sb.AppendLine($"{pad}{Number(e)} entry: '{input.Text}'{(string.IsNullOrEmpty(input.Placeholder) ? "" : $" ({input.Placeholder})")}");
                    return;
                case Switch sw:
                    sb.AppendLine($"{pad}{Number(e)} switch: {(sw.IsToggled ? "on" : "off")}{(sw.IsEnabled ? "" : " (disabled)")}");
                    return;
                case Picker picker:
                    sb.AppendLine($"{pad}{Number(e)} picker {picker.Title}: {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")} [{string.Join(" | ", picker.Items)}]");
                    return;
                case Image image:
                    // Images are numbered only when they can be tapped; others appear in row
                    // summaries.
                    if (Tappable(e))
                        sb.AppendLine($"{pad}{Number(e)} image: {(image.Source as FileImageSource)?.File ?? image.Source?.GetType().Name}");
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                    {
                        // Section titles are unnumbered headings; each cell is numbered through
                        // the Cell case.
                        if (!string.IsNullOrEmpty(section.Title))
                            sb.AppendLine($"{pad}-- {section.Title} --");
                        foreach (var cell in section)
                            PrintElement(cell, sb, depth + 1);
                    }
                    return;
            }
            // Other rendered leaf views, such as custom-drawn ones, are listed by type and pixel
            // size. BoxView is skipped.
            if (e is View view && !(e is Layout) && Platform.GetRenderer(view) != null && !(e is BoxView))
            {
                var (w, h) = Size(view);
                sb.AppendLine($"{pad}{Number(e)} view: {e.GetType().Name} ({w:0}x{h:0} px)");
                return;
            }
            if (Tappable(e))
            {
                // A tappable container gets one number and a summary of its text; only inputs
                // inside it get their own numbers.
                sb.AppendLine($"{pad}{Number(e)} tap area: {Summary(e)}");
                foreach (var c in e.HostChildren)
                    PrintInteractive(c, sb, depth + 1);
                return;
            }
            // Nested pages other than the one shown print their title as a heading.
            if (e is Page p && p != ModalHost.Top.ShownPage && !(p is NavigationPage) && !(p is FlyoutPage))
                sb.AppendLine($"{pad}-- {p.Title} --");
            foreach (var c in e.HostChildren)
                PrintElement(c, sb, e is Page || e is ListView ? depth : depth + 1);
        }

        /// <summary>Inside a row or tap area: only what takes input gets its own number.</summary>
        void PrintInteractive(Element e, StringBuilder sb, int depth)
        {
            if (!Shown(e))
                return;
            // Input controls go through PrintElement to get a number; anything else is only
            // searched further down.
            if (e is Switch || e is InputView || e is Picker || e is Button || Tappable(e))
            {
                PrintElement(e, sb, depth);
                return;
            }
            foreach (var c in e.HostChildren)
                PrintInteractive(c, sb, depth);
        }

        /// <summary>
        /// Collects visible label, cell and image-name texts depth-first and joins them with " | ".
        /// </summary>
        static string Summary(Element e)
        {
            var texts = new List<string>();
            void Collect(Element x)
            {
                if (!Shown(x))
                    return;
                switch (x)
                {
                    case Label l when !string.IsNullOrEmpty(l.Text):
                        texts.Add(l.Text);
                        break;
                    case TextCell t:
                        texts.Add(t.Text);
                        if (!string.IsNullOrEmpty(t.Detail))
                            texts.Add(t.Detail);
                        break;
                    case SwitchCell s:
                        texts.Add($"{s.Text} [{(s.On ? "on" : "off")}]");
                        break;
                    // Only non-tappable images are named here, since tappable ones get their own
                    // numbered line.
                    case Image i when i.Source is FileImageSource f && !string.IsNullOrEmpty(f.File) && !Tappable(i):
                        texts.Add($"({Path.GetFileName(f.File)})");
                        break;
                }
                foreach (var c in x.HostChildren)
                    Collect(c);
            }
            Collect(e);
            // Drops empty entries, such as a TextCell with no Text.
            return string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)));
        }

        static string Colour(Color c)
        {
            // A default colour prints nothing; any other prints as hex in parentheses.
            if (c.IsDefault)
                return "";
            return $" ({c.ToHex()})";
        }

        #endregion
    }
}
