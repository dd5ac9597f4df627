// Stand-in for the phone's screen and touch (not a real device): shows the top page as text and carries out the phone
// user's commands, one a line. After each command it lets the main loop run until it is quiet, then prints the screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Plugin.FirebasePushNotification;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Phone
{
    public static class Touchscreen
    {
        public const string Commands = "tap TARGET | type TARGET TEXT | answer TEXT | back | gps LAT LON | gps off | photo PATH | push KEY=VALUE... | link URI | wait SECONDS | quit";

        static Touchscreen() => DiagnosticListener.AllListeners.Subscribe(new HttpWatch());

        /// <summary>Shows the application and reads the phone user's commands until quit or the end of the input.</summary>
        public static void Run(Application app, TextReader input, TextWriter output)
        {
            output.Write(Settle());
            output.Flush();
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                output.Write(Do(line));
                output.Flush();
            }
        }

        /// <summary>Carries out one command and returns the screen after it.</summary>
        public static string Do(string command)
        {
            string[] words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Settle();
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string note = null;
            if (words[0] == "wait")
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
            else
                note = MainLoop.Invoke(() => Execute(words[0], rest));
            return "> " + command.Trim() + "\n" + (note == null ? "" : "! " + note + "\n") + Settle();
        }

        static string Execute(string verb, string rest)
        {
            Application app = Application.Current;
            switch (verb)
            {
                case "tap":
                    return Find(rest, Tappable, out Element element) ?? Tap(element);
                case "type":
                    string[] parts = rest.Split(' ', 2);
                    string text = parts.Length > 1 ? parts[1] : "";
                    // typing into a frame types into the first entry inside it
                    return Find(parts[0], e => true, out Element input) ?? (input.ScreenType(text) || Visible(input).Any(e => e.ScreenType(text)) ? null : parts[0] + " takes no typing");
                case "answer":
                    Dialogs.Dialog dialog = TopDialog();
                    if (dialog == null) return "no alert is open";
                    string button = dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest, StringComparison.OrdinalIgnoreCase));
                    if (button == null) return "the alert has no button " + rest;
                    Close(dialog, button);
                    return null;
                case "back":
                    Dialogs.Dialog open = TopDialog();
                    if (open != null) { Close(open, open.Cancel); return null; }
                    if (app.TopPage.SendBackButtonPressed()) return null;
                    // This only returns a message: unlike a real phone, the app gets no OnSleep
                    // call and keeps running as before.
                    if (app.ModalStack.Count == 0) return "the app goes to the background";
                    app.TopPage.Navigation.PopModalAsync();
                    return null;
                case "gps":
                    string[] latLon = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Hardware.Position = rest == "off" ? null
                        : (double.Parse(latLon[0], CultureInfo.InvariantCulture), double.Parse(latLon[1], CultureInfo.InvariantCulture));
                    return null;
                case "photo":
                    if (!File.Exists(rest)) return "no picture at " + rest;
                    Hardware.Photos.Enqueue(Path.GetFullPath(rest));
                    return null;
                case "push":
                    var data = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                        .ToDictionary(p => p[0], p => (object)(p.Length > 1 ? p[1] : ""));
                    CrossFirebasePushNotification.Current.Receive(data);
                    return null;
                case "link":
                    app.SendOnAppLinkRequestReceived(new Uri(rest));
                    return null;
                default:
                    return "commands: " + Commands;
            }
        }

        static Dialogs.Dialog TopDialog()
        {
            lock (Dialogs.Shown) return Dialogs.Shown.LastOrDefault();
        }

        static void Close(Dialogs.Dialog dialog, string answer)
        {
            lock (Dialogs.Shown) Dialogs.Shown.Remove(dialog);
            dialog.Answer.SetResult(answer);
        }

        static string Tap(Element element)
        {
            if (element is VisualElement visual && !visual.IsEnabled) return "it is disabled";
            switch (element)
            {
                // A real tap also raises Pressed and Released before Clicked; here only Clicked is
                // raised.
                case Button button: button.SendClicked(); break;
                case CheckBox checkBox: checkBox.IsChecked = !checkBox.IsChecked; break;
                case RadioButton radio: radio.IsChecked = true; break;
                case MenuItem item: item.SendClicked(); break;
            }
            bool handled = element is Button || element is CheckBox || element is RadioButton || element is MenuItem;
            foreach (TouchEffect touch in element.Effects.OfType<TouchEffect>())
            {
                touch.SendCompleted(element);
                handled = true;
            }
            if (handled) return null;
            View view = TapTarget(element);
            if (view == null) return "nothing happens";
            if (!view.IsEnabled) return "it is disabled";
            // Every tap recognizer fires on one tap, whatever its NumberOfTapsRequired, unlike a
            // real screen, which waits for that many taps.
            foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                tap.SendTapped(view);
            return null;
        }

        // the element, or the nearest one it is inside, that has a tap gesture
        static View TapTarget(Element element)
        {
            for (Element e = element; e != null; e = e.Parent)
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                    return view;
            return null;
        }

        static bool Tappable(Element e) => e is Button || e is CheckBox || e is RadioButton || e is MenuItem
            || e.Effects.OfType<TouchEffect>().Any() || TapTarget(e) != null;

        /// <summary>TARGET is an x:Name, an AutomationId or a visible text (else a part of one), usable ones first;
        /// TARGET:N takes the N-th match.</summary>
        static string Find(string target, Func<Element, bool> usable, out Element found)
        {
            int nth = 1;
            int colon = target.LastIndexOf(':');
            if (colon > 0 && int.TryParse(target.Substring(colon + 1), out int n)) { nth = n; target = target.Substring(0, colon); }
            List<Element> shown = Visible(ShownPage()).ToList();
            List<Element> matches = shown.Where(e => e.StyleId == target || e.AutomationId == target || TextOf(e) == target).ToList();
            if (matches.Count == 0)
                matches = shown.Where(e => TextOf(e)?.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (matches.Any(usable)) matches = matches.Where(usable).ToList();
            found = matches.Skip(nth - 1).FirstOrDefault();
            return found == null ? "nothing on the screen is " + target : null;
        }

        static string TextOf(Element e) => e switch
        {
            Label label => label.Text,
            Button button => button.Text,
            RadioButton radio => radio.Content?.ToString(),
            MenuItem item => item.Text,
            _ => null
        };

        static Page ShownPage()
        {
            Page top = Application.Current?.TopPage;
            return top is NavigationPage navigation ? navigation.CurrentPage : top;
        }

        static IEnumerable<Element> Visible(Element element)
        {
            foreach (Element child in element.ScreenChildren)
            {
                if (child is VisualElement visual && !visual.IsVisible) continue;
                yield return child;
                foreach (Element descendant in Visible(child)) yield return descendant;
            }
        }

        static string Settle()
        {
            var clock = Stopwatch.StartNew();
            TimeSpan stableSince = TimeSpan.Zero;
            string last = null;
            while (clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
                if (!MainLoop.Idle || HttpWatch.InFlight > 0) { stableSince = clock.Elapsed; continue; }
                string screen = MainLoop.Invoke(() => Render(false));
                if (screen != last) { last = screen; stableSince = clock.Elapsed; }
                else if (clock.Elapsed - stableSince >= TimeSpan.FromMilliseconds(600)) break;
            }
            return MainLoop.Invoke(() => Render(true));
        }

        static string Render(bool takeReports)
        {
            var screen = new StringBuilder();
            Page page = ShownPage();
            if (page == null) return "(no app)\n";
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    screen.Clear();
                    screen.Append("== ").Append(page.GetType().Name).Append(page.Title == null ? "" : ": " + page.Title).AppendLine(" ==");
                    Describe(page, 0, screen);
                    break;
                }
                catch (InvalidOperationException) when (attempt < 3)
                {
                    // a background thread changed the views while they were read: read them again
                }
            }
            lock (Dialogs.Shown)
                foreach (Dialogs.Dialog dialog in Dialogs.Shown)
                    screen.Append("[alert] ").Append(string.Join(": ", new[] { dialog.Title, dialog.Message }.Where(t => t != null).Select(OneLine)))
                        .Append("  ").AppendLine(string.Join(" ", dialog.Buttons.Select(b => "<" + b + ">")));
            if (takeReports)
                foreach (string report in Hardware.TakeReports())
                    screen.Append("* ").AppendLine(report);
            return screen.ToString();
        }

        static void Describe(Element element, int depth, StringBuilder screen)
        {
            foreach (Element child in element.ScreenChildren)
            {
                if (child is VisualElement visual && !visual.IsVisible) continue;
                if (child is Xamarin.Forms.GoogleMaps.Map map) map.Shown();
                string name = child.StyleId ?? child.AutomationId;
                string text = child.ScreenText;
                List<string> lines = child.ScreenLines.ToList();
                int childDepth = depth;
                if (name != null || text != null || lines.Count > 0)
                {
                    screen.Append(' ', depth * 2).Append(child.GetType().Name);
                    if (name != null) screen.Append(' ').Append(name);
                    if (text != null) screen.Append(": ").Append(OneLine(text));
                    if (child is VisualElement v && !v.IsEnabled) screen.Append(" (disabled)");
                    if (child is View tappable && tappable.GestureRecognizers.Count > 0) screen.Append(" (tap)");
                    screen.AppendLine();
                    foreach (string line in lines) screen.Append(' ', depth * 2 + 2).AppendLine(line);
                    childDepth++;
                }
                Describe(child, childDepth, screen);
            }
        }

        // Icon font glyphs (private use characters) show as their code, e.g. <f073>.
        static string OneLine(string text) => Regex.Replace(text.Replace("\r\n", " / ").Replace("\n", " / "), "[\uE000-\uF8FF]", m => "<" + ((int)m.Value[0]).ToString("x4") + ">");

        /// <summary>Counts the app's HTTP requests in flight, so that the screen waits for their answers.</summary>
        sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            public static int InFlight;

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this);
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref InFlight);
                else if (e.Key == "System.Net.Http.Response") Interlocked.Decrement(ref InFlight);
            }

            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
