// Stand-in for the phone itself: starts the app as Windows Phone does (App, Launching, the manifest's default page),
// shows the screen as text and carries out the user's commands (tap, type, pick, Back, message box answers), shows the
// start-screen tile and runs the background agent as the scheduler would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using braravex.w7p.mtsbalance;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Portals;

namespace Phone
{
    public class PhoneDevice
    {
        readonly List<string> shown = new List<string>();
        object startPage;
        string note, agentAssembly, agentType;
        bool closed;

        static PhoneDevice()
        {
            DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
        }

        /// <summary>True once the app has been left (Back with nothing behind), crashed or quit.</summary>
        public bool Closed { get { return closed; } }

        /// <summary>Routes the operators' hosts to the portals (given, PORTALS_URL, else started here on the shipped accounts), starts the app.</summary>
        public string Start(Uri portals = null)
        {
            var env = Environment.GetEnvironmentVariable("PORTALS_URL");
            if (portals == null && env == null)
                PortalServer.Stop();
            portals = portals ?? (env != null ? new Uri(env) : PortalServer.Start(PortalServer.DefaultDataFile));
            PortalServer.Route(portals);
            var manifest = XDocument.Load(typeof(App).Assembly.GetManifestResourceStream("WMAppManifest.xml"));
            var home = (string)manifest.Descendants("DefaultTask").First().Attribute("NavigationPage");
            var agent = manifest.Descendants("BackgroundServiceAgent").FirstOrDefault();
            agentAssembly = (string)agent?.Attribute("Source");
            agentType = (string)agent?.Attribute("Type");
            PhoneApplicationFrame.Leaving = p => { if (p != startPage) shown.Add(PageText(p)); };
            return Command(() =>
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    store.CreateDirectory("Shared/ShellContent");
                var tile = ShellTile.Tiles[0].Data;
                tile.Title = tile.Title ?? manifest.Descendants("Title").Select(t => t.Value).FirstOrDefault();
                new App();
                PhoneApplicationService.Current?.RaiseLaunching();
                PhoneApplicationFrame.Root.Navigate(new Uri("/" + home, UriKind.Relative));
            });
        }

        /// <summary>The Nth element of that x:Name on screen (from 1), else an app bar button or menu item of that text.</summary>
        public string Tap(string name, int n = 1)
        {
            return Command(() =>
            {
                var e = Find(name, n);
                if (e != null)
                {
                    TapElement(e);
                    return;
                }
                var bar = Page?.ApplicationBar;
                var item = bar != null && bar.IsVisible ? bar.Buttons.Cast<object>().Concat(bar.MenuItems.Cast<object>())
                    .Where(i => (i as ApplicationBarIconButton)?.Text == name || (i as ApplicationBarMenuItem)?.Text == name).Skip(n - 1).FirstOrDefault() : null;
                if (item is ApplicationBarIconButton)
                    ((ApplicationBarIconButton)item).RaiseClick();
                else if (item is ApplicationBarMenuItem)
                    ((ApplicationBarMenuItem)item).RaiseClick();
                else
                    note = "no " + name + " " + n + " on screen";
            }, true);
        }

        /// <summary>Types the text into a text or password box (as far as MaxLength lets), then presses Enter.</summary>
        public string Type(string name, string text)
        {
            return Command(() =>
            {
                var e = Find(name, 1);
                if (e is TextBox)
                {
                    var box = (TextBox)e;
                    box.Text = box.MaxLength > 0 && text.Length > box.MaxLength ? text.Substring(0, box.MaxLength) : text;
                }
                else if (e is PasswordBox)
                    ((PasswordBox)e).Password = text;
                else
                {
                    note = "no text box " + name + " on screen";
                    return;
                }
                // Enter is raised after every typed text, while on the phone the user presses
                // Enter separately, if at all.
                e.RaiseKeyUp(Key.Enter);
            }, true);
        }

        /// <summary>Picks item INDEX (from 1, as the screen numbers them) of a list picker, list box or pivot.</summary>
        public string Pick(string name, int index)
        {
            return Command(() =>
            {
                var s = Find(name, 1) as Selector;
                if (s == null || index < 1 || index > s.Items.Count)
                    note = "no list " + name + " with item " + index + " on screen";
                else
                    s.SelectedIndex = index - 1;
            }, true);
        }

        /// <summary>The Back key: closes an open message box, else the page's BackKeyPress, back one page or leaves the app.</summary>
        public string Back()
        {
            return Command(() =>
            {
                if (!MessageBox.Answer(MessageBoxResult.Cancel) && !PhoneApplicationFrame.Root.BackKey())
                    closed = true;
            });
        }

        public string Ok() { return Answer(MessageBoxResult.OK); }
        public string Cancel() { return Answer(MessageBoxResult.Cancel); }
        public string Show() { return Command(() => { }); }

        public string Wait(double seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return Show();
        }

        public string Quit()
        {
            if (!closed)
                OnUi(() => { PhoneApplicationService.Current?.RaiseClosing(); return 0; });
            closed = true;
            return "(quit)\n";
        }

        /// <summary>The start-screen tile: title, images and what was drawn on each face.</summary>
        public string Tile()
        {
            WaitIdle();
            return OnUi(() =>
            {
                var d = ShellTile.Tiles[0].Data;
                var sb = new StringBuilder("tile: title \"" + d.Title + "\"\n");
                Face(sb, "front", d.BackgroundImage);
                Face(sb, "back", d.BackBackgroundImage);
                if (!string.IsNullOrEmpty(d.BackTitle) || !string.IsNullOrEmpty(d.BackContent))
                    sb.AppendLine("  back title \"" + d.BackTitle + "\", back content \"" + d.BackContent + "\"");
                return sb.ToString();
            });
        }

        /// <summary>The scheduler runs the agent the manifest names, if the app registered its task, and waits for NotifyComplete.</summary>
        public string Agent()
        {
            WaitIdle();
            var task = OnUi(() => { lock (ScheduledActionService.Actions) return ScheduledActionService.Actions.Values.OfType<ScheduledTask>().FirstOrDefault(); });
            string report;
            if (task == null)
                report = "agent: no task is registered, the scheduler does not run the agent";
            else
            {
                // The agent is created in the app's own process and invoked on a background thread
                // when this command asks; Windows Phone runs a scheduled agent in a separate
                // process at times its scheduler chooses.
                var agent = (ScheduledTaskAgent)Activator.CreateInstance(Assembly.Load(agentAssembly).GetType(agentType, true));
                Exception error = null;
                new Thread(() => { try { agent.Invoke(task); } catch (Exception e) { error = e; } }) { IsBackground = true }.Start();
                var clock = Stopwatch.StartNew();
                // Waits up to 60 seconds for NotifyComplete; Windows Phone ends a periodic agent
                // that runs longer than 25 seconds.
                while (!agent.Completed.Wait(50) && error == null && clock.Elapsed.TotalSeconds < 60) { }
                report = error != null ? "agent: failed: " + error : agent.Completed.IsSet ? "agent: " + agentType + " ran, NotifyComplete called" : "agent: no NotifyComplete within 60 s";
            }
            WaitIdle();
            return report + "\n" + (closed ? string.Empty : Show());
        }

        /// <summary>One line of the console: tap NAME [N], type NAME TEXT, pick NAME INDEX, back, ok, cancel, show, tile, agent, wait SECONDS, quit.</summary>
        public string Run(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int n;
            double s;
            switch (words.Length == 0 ? string.Empty : words[0])
            {
                case "tap":
                    if (words.Length > 2 && int.TryParse(words[words.Length - 1], out n))
                        return Tap(string.Join(" ", words.Skip(1).Take(words.Length - 2)), n);
                    if (words.Length > 1)
                        return Tap(string.Join(" ", words.Skip(1)));
                    break;
                case "type":
                    if (words.Length > 1)
                    {
                        var rest = line.Trim().Substring(4).TrimStart();
                        return Type(words[1], rest.Substring(words[1].Length).Trim());
                    }
                    break;
                case "pick":
                    if (words.Length == 3 && int.TryParse(words[2], out n))
                        return Pick(words[1], n);
                    break;
                case "wait":
                    if (words.Length == 2 && double.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s))
                        return Wait(s);
                    break;
                case "back": return Back();
                case "ok": return Ok();
                case "cancel": return Cancel();
                case "show": return Show();
                case "tile": return Tile();
                case "agent": return Agent();
                case "quit": return Quit();
            }
            return "commands: tap NAME [N] | type NAME TEXT | pick NAME INDEX | back | ok | cancel | show | tile | agent | wait SECONDS | quit\n";
        }

        /// <summary>Wipes what the phone keeps: isolated store and settings, licence, network, tile, scheduled actions,
        /// launchers, message boxes, the UI thread's queue and the running app.</summary>
        public static void Reset()
        {
            Dispatcher.Ui.Reset();
            Application.Current = null;
            PhoneApplicationService.Current = null;
            PhoneApplicationFrame.Root = null;
            PhoneApplicationFrame.Leaving = null;
            IsolatedStorageSettings.Reset();
            LicenseInformation.Trial = true;
            NetworkInterface.NetworkInterfaceType = NetworkInterface.FromEnvironment();
            ShellTile.Tiles[0] = new ShellTile();
            lock (ScheduledActionService.Actions)
                ScheduledActionService.Actions.Clear();
            lock (Launchers.Opened)
                Launchers.Opened.Clear();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                store.Remove();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                store.CreateDirectory("Shared/ShellContent");
        }

        PhoneApplicationPage Page { get { return PhoneApplicationFrame.Root?.Content as PhoneApplicationPage; } }

        string Answer(MessageBoxResult r)
        {
            return Command(() => { if (!MessageBox.Answer(r)) note = "no message box is open"; });
        }

        /// <summary>Runs the action on the UI thread, waits until the phone is idle, returns the screen.</summary>
        string Command(Action action, bool touchesPage = false)
        {
            if (closed)
                return "(the app is closed)\n";
            shown.Clear();
            note = null;
            lock (Launchers.Opened)
                Launchers.Opened.Clear();
            startPage = Page;
            Dispatcher.Ui.BeginInvoke(() =>
            {
                if (touchesPage && MessageBox.Open.Count > 0)
                    note = "a message box is open: answer it first (ok, cancel or back)";
                else
                    action();
            });
            WaitIdle();
            return OnUi(Screen);
        }

        /// <summary>Idle: nothing queued or running on the UI thread (but a waiting message box) for 300 ms, and no HTTP
        /// request under way or pool work queued for 1.5 s (so a chain of requests and their results counts as one piece of work).</summary>
        static void WaitIdle()
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 60)
            {
                if (Dispatcher.Ui.IsIdle(300) && HttpWatch.Quiet(1500) && ThreadPool.PendingWorkItemCount == 0)
                    return;
                Thread.Sleep(25);
            }
        }

        static T OnUi<T>(Func<T> f)
        {
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Dispatcher.Ui.BeginInvoke(() =>
                {
                    try { result = f(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw error;
            return result;
        }

        string Screen()
        {
            var sb = new StringBuilder();
            if (note != null)
                sb.AppendLine("(" + note + ")");
            foreach (var s in shown)
                sb.Append("(shown meanwhile) ").Append(s);
            var crash = Dispatcher.Ui.Crash;
            if (crash != null)
            {
                closed = true;
                sb.AppendLine("(the app crashed: " + crash + ")");
            }
            else if (closed)
                sb.AppendLine("(the app has closed)");
            else if (Page != null)
                sb.Append(PageText(Page));
            lock (Launchers.Opened)
                foreach (var o in Launchers.Opened)
                    sb.AppendLine("opened " + o.Replace("\n", "\n  "));
            lock (MessageBox.Open)
                if (MessageBox.Open.Count > 0)
                {
                    var box = MessageBox.Open[MessageBox.Open.Count - 1];
                    sb.AppendLine("message box: " + box.Caption);
                    sb.AppendLine("  " + box.Text.Replace("\n", "\n  "));
                    sb.AppendLine(box.Buttons == MessageBoxButton.OK ? "  [ok]" : "  [ok] [cancel]");
                }
            return sb.ToString();
        }

        string PageText(PhoneApplicationPage page)
        {
            var sb = new StringBuilder("== " + page.GetType().Name + " " + PhoneApplicationFrame.Root?.CurrentSource + " ==\n");
            Walk(page.Content as FrameworkElement, "  ", sb);
            var bar = page.ApplicationBar;
            if (bar != null && bar.IsVisible)
                sb.AppendLine("  app bar: " + string.Join(" ", bar.Buttons.Cast<ApplicationBarIconButton>().Select(b => "[" + b.Text + "]"))
                    + (bar.MenuItems.Count > 0 ? " | menu: " + string.Join(", ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(i => i.Text)) : string.Empty));
            return sb.ToString();
        }

        static bool Visible(FrameworkElement e)
        {
            return e != null && e.Visibility == Visibility.Visible && e.Height != 0;
        }

        /// <summary>What is on screen: collapsed elements are not, a pivot shows its selected item, a picker its value.</summary>
        static IEnumerable<FrameworkElement> Children(FrameworkElement e)
        {
            if (e is ListPicker)
                return new FrameworkElement[0];
            var pivot = e as Pivot;
            if (pivot != null)
                return pivot.SelectedIndex < 0 ? new FrameworkElement[0] : new[] { pivot.Rows[pivot.SelectedIndex] };
            return e.LogicalChildren;
        }

        static IEnumerable<FrameworkElement> OnScreen(FrameworkElement e)
        {
            if (!Visible(e))
                return new FrameworkElement[0];
            return new[] { e }.Concat(Children(e).SelectMany(OnScreen));
        }

        FrameworkElement Find(string name, int n)
        {
            return OnScreen(Page?.Content as FrameworkElement).Where(e => e.Name == name).Skip(n - 1).FirstOrDefault();
        }

        static void TapElement(FrameworkElement e)
        {
            // A tap inside a list row selects that row first.
            for (FrameworkElement c = e, p = e.Parent as FrameworkElement; p != null; c = p, p = p.Parent as FrameworkElement)
                if (p is Selector && ((Selector)p).Rows.Contains(c))
                    ((Selector)p).SelectedIndex = ((Selector)p).Rows.IndexOf(c);
            if (e is Button)
                ((Button)e).RaiseClick();
            else if (e is ToggleButton)
                ((ToggleButton)e).IsChecked = ((ToggleButton)e).IsChecked != true;
            e.RaiseTap();
        }

        static void Walk(FrameworkElement e, string indent, StringBuilder sb)
        {
            if (!Visible(e))
                return;
            var line = Describe(e);
            if (line != null)
                sb.Append(indent).AppendLine(line);
            var items = e as ItemsControl;
            if (items != null && !(e is Pivot) && !(e is ListPicker))
            {
                for (int i = 0; i < items.Rows.Count; i++)
                {
                    sb.Append(indent).AppendLine("  " + (i + 1) + ")" + ((items as Selector)?.SelectedIndex == i ? " (selected)" : string.Empty));
                    Walk(items.Rows[i], indent + "    ", sb);
                }
                return;
            }
            foreach (var c in Children(e))
                Walk(c, indent, sb);
        }

        static string Describe(FrameworkElement e)
        {
            var name = string.IsNullOrEmpty(e.Name) ? string.Empty : " " + e.Name;
            var kind = e.GetType().Name + name + ": ";
            if (e is TextBlock)
            {
                var t = (TextBlock)e;
                if (string.IsNullOrEmpty(t.Text) && name.Length == 0)
                    return null;
                return (name.Length == 0 ? string.Empty : kind) + "\"" + t.Text + "\"" + (t.Foreground != null ? " (colour " + t.Foreground + ")" : string.Empty);
            }
            if (e is TextBox)
                return kind + "\"" + ((TextBox)e).Text + "\" (max " + ((TextBox)e).MaxLength + ")";
            if (e is PasswordBox)
                return kind + "\"" + new string('*', (((PasswordBox)e).Password ?? string.Empty).Length) + "\"";
            if (e is Button)
                return kind + "[" + ((Button)e).Content + "]";
            if (e is ToggleSwitch)
            {
                var s = (ToggleSwitch)e;
                return kind + s.Header + ": " + s.Content + " [" + (s.IsChecked == true ? "on" : "off") + "]";
            }
            if (e is ToggleButton)
                return kind + "[" + (((ToggleButton)e).IsChecked == true ? "x" : " ") + "] " + ((ToggleButton)e).Content;
            if (e is ListPicker)
            {
                var p = (ListPicker)e;
                return kind + (p.Header != null ? p.Header + " = " : string.Empty) + p.SelectedItem + " (" + string.Join(" | ", p.Items.Select((i, k) => (k + 1) + " " + i)) + ")";
            }
            if (e is Pivot)
                return kind + "item " + (((Pivot)e).SelectedIndex + 1) + " of " + ((Pivot)e).Items.Count;
            if (e is ItemsControl)
                return ((ItemsControl)e).Rows.Count == 0 && name.Length == 0 ? null : kind + ((ItemsControl)e).Rows.Count + " rows";
            if (e is Image)
                return kind + ((Image)e).Source;
            if (e is Panel || e is ContentControl || name.Length == 0)
                return null;
            return e.GetType().Name + name;
        }

        static void Face(StringBuilder sb, string face, Uri image)
        {
            var uri = image?.OriginalString ?? string.Empty;
            sb.AppendLine("  " + face + ": " + (uri.Length == 0 ? "(none)" : uri));
            if (!uri.StartsWith("isostore:"))
                return;
            byte[] png;
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(uri.Substring(9)))
                {
                    sb.AppendLine("    (no such file)");
                    return;
                }
                using (var s = store.OpenFile(uri.Substring(9), FileMode.Open, FileAccess.Read))
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    png = m.ToArray();
                }
            }
            sb.AppendLine("    PNG " + BigEndian(png, 16) + "x" + BigEndian(png, 20) + ", drawn:");
            for (int i = 8; i + 8 <= png.Length; i += 12 + BigEndian(png, i))
                if (Encoding.ASCII.GetString(png, i + 4, 4) == "iTXt")
                {
                    var text = Encoding.UTF8.GetString(png, i + 8, BigEndian(png, i));
                    foreach (var l in text.Substring(text.IndexOf('\0') + 5).Split('\n').Where(l => l.Length > 0))
                        sb.AppendLine("      " + l);
                }
        }

        static int BigEndian(byte[] b, int i)
        {
            return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        }

        /// <summary>Counts the HTTP requests under way (the runtime's HttpRequestOut start/stop events).</summary>
        sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            static int inFlight;
            static readonly Stopwatch sinceLast = Stopwatch.StartNew();

            internal static bool Quiet(int ms)
            {
                lock (sinceLast)
                    return inFlight == 0 && sinceLast.ElapsedMilliseconds >= ms;
            }

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(this);
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                lock (sinceLast)
                {
                    if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                        inFlight++;
                    else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                        inFlight--;
                    sinceLast.Restart();
                }
            }

            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
