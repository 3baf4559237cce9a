// Stand-in for Silverlight navigation (System.Windows.Navigation, System.Windows.Controls.Page) and the phone's frame
// and page (Microsoft.Phone.Controls.PhoneApplicationFrame/PhoneApplicationPage, the toolkit's TransitionFrame):
// "/X.xaml?k=v" opens the page class that X.xaml's x:Class names, asynchronously from the UI thread, with a back stack.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode) { Content = content; Uri = uri; NavigationMode = mode; }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public Uri Uri { get; internal set; }
        public Exception Exception { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class JournalEntry
    {
        /// <summary>
        /// A field the app cannot read here, unlike Silverlight's public JournalEntry.Source
        /// property.
        /// </summary>
        internal Uri Source;
        internal Microsoft.Phone.Controls.PhoneApplicationPage Page;
    }

    public class NavigationContext
    {
        public IDictionary<string, string> QueryString { get; internal set; }
    }

    public sealed class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }
        public bool CanGoBack { get { return frame.CanGoBack; } }
        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
        public JournalEntry RemoveBackEntry() { return frame.RemoveBackEntry(); }
    }
}

namespace System.Windows.Controls
{
    public class Page : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        /// <summary>
        /// Unlike Silverlight, which also calls OnNavigatingFrom and OnNavigatedFrom on the page
        /// being left, this stub calls only this hook, on the arriving page.
        /// </summary>
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public event EventHandler<CancelEventArgs> BackKeyPress;
        protected virtual void OnBackKeyPress(CancelEventArgs e) { BackKeyPress?.Invoke(this, e); }
        internal void BackKey(CancelEventArgs e) { OnBackKeyPress(e); }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        /// <summary>The app's first frame: the one the phone navigates to the default page.</summary>
        internal static PhoneApplicationFrame Root;
        /// <summary>Told before the frame leaves its current page (the phone keeps what that page showed).</summary>
        internal static Action<PhoneApplicationPage> Leaving;

        readonly List<JournalEntry> back = new List<JournalEntry>();
        int pending;
        Uri current;

        public PhoneApplicationFrame()
        {
            if (Root == null)
                Root = this;
        }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public Uri CurrentSource { get { return current; } }
        public bool CanGoBack { get { return back.Count > 0; } }

        /// <summary>Carried out later from the UI thread; a later Navigate or GoBack issued before it runs supersedes it.</summary>
        public bool Navigate(Uri source)
        {
            int token = ++pending;
            Dispatcher.BeginInvoke(() => { if (token == pending) Go(source, NavigationMode.New, null); });
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("No entries in back stack");
            int token = ++pending;
            Dispatcher.BeginInvoke(() =>
            {
                if (token != pending || back.Count == 0)
                    return;
                var entry = back[back.Count - 1];
                back.RemoveAt(back.Count - 1);
                Go(entry.Source, NavigationMode.Back, entry.Page);
            });
        }

        public JournalEntry RemoveBackEntry()
        {
            if (back.Count == 0)
                return null;
            var entry = back[back.Count - 1];
            back.RemoveAt(back.Count - 1);
            return entry;
        }

        /// <summary>The Back key: the page may cancel it; else back one page, or false when the app is left.</summary>
        internal bool BackKey()
        {
            var page = Content as PhoneApplicationPage;
            var e = new CancelEventArgs();
            page?.BackKey(e);
            if (e.Cancel)
                return true;
            if (CanGoBack)
            {
                GoBack();
                return true;
            }
            PhoneApplicationService.Current?.RaiseClosing();
            return false;
        }

        void Go(Uri uri, NavigationMode mode, PhoneApplicationPage page)
        {
            try
            {
                var old = Content as PhoneApplicationPage;
                if (old != null)
                    Leaving?.Invoke(old);
                var parts = uri.OriginalString.Split(new[] { '?' }, 2);
                if (page == null)
                    page = CreatePage(parts[0]);
                var args = new NavigationEventArgs(page, uri, mode);
                if (old != null && mode == NavigationMode.New)
                    back.Add(new JournalEntry { Source = current, Page = old });
                if (mode == NavigationMode.New)
                    page.NavigationContext = new NavigationContext { QueryString = ParseQuery(parts.Length > 1 ? parts[1] : string.Empty) };
                page.NavigationService = new NavigationService(this);
                current = uri;
                Content = page;
                Navigated?.Invoke(this, args);
                page.NavigatedTo(args);
                // Loaded is raised on every arrival, including going back to a kept page, after
                // Navigated and OnNavigatedTo.
                page.RaiseLoaded();
            }
            catch (Exception ex)
            {
                var failed = new NavigationFailedEventArgs { Uri = uri, Exception = ex };
                NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled)
                    throw;
            }
        }

        /// <summary>The page class named by the x:Class of the .xaml the app embeds under that path.</summary>
        static PhoneApplicationPage CreatePage(string path)
        {
            var asm = Application.Current.GetType().Assembly;
            using (var s = asm.GetManifestResourceStream(path.TrimStart('/')))
            {
                if (s == null)
                    throw new InvalidOperationException("No XAML file at " + path);
                var cls = (string)XDocument.Load(s).Root.Attribute(XamlLoader.X + "Class");
                return (PhoneApplicationPage)Activator.CreateInstance(asm.GetType(cls, true));
            }
        }

        static IDictionary<string, string> ParseQuery(string q)
        {
            return q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : string.Empty);
        }
    }

    public class TransitionFrame : PhoneApplicationFrame { }
}
