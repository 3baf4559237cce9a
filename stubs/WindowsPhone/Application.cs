// Stand-in for Silverlight's Application, Deployment and MessageBox (System.Windows.dll on Windows Phone 7.1),
// StreamResourceInfo (System.Windows.Resources) and SilverlightHost (System.Windows.Interop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
            // The phone's dark theme resources that the app's code reads.
            Resources["PhoneAccentBrush"] = new SolidColorBrush(Color.FromArgb(255, 27, 161, 226));
            Resources["PhoneContrastBackgroundBrush"] = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        public static Application Current { get; internal set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal bool RaiseUnhandledException(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = e };
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>Reads a file the app ships: the app assembly's manifest resource named by the path.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var path = XamlLoader.ResourcePath(uriResource);
            var first = Current?.GetType().Assembly;
            // This stub looks only at manifest resources of the app's assembly and then of every
            // loaded assembly, where Silverlight reads the file from the application package by
            // its URI.
            foreach (var a in new[] { first }.Concat(AppDomain.CurrentDomain.GetAssemblies()))
            {
                var s = a?.GetManifestResourceStream(path);
                if (s != null)
                    return new StreamResourceInfo(s);
            }
            return null;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }

    public class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    /// <summary>Shows its text on the phone and waits for the user's answer, pumping the UI thread meanwhile.</summary>
    public static class MessageBox
    {
        internal class Box
        {
            public string Text, Caption;
            public MessageBoxButton Buttons;
            public MessageBoxResult? Answer;
        }

        internal static readonly List<Box> Open = new List<Box>();

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var box = new Box { Text = messageBoxText, Caption = caption, Buttons = button };
            lock (Open)
                Open.Add(box);
            // Nothing is shown to a user here: the call blocks until Answer or AnswerAll sets an
            // answer. The phone shows a system dialog instead.
            Dispatcher.Ui.PushFrame(() => box.Answer != null);
            lock (Open)
                Open.Remove(box);
            return box.Answer.Value;
        }

        /// <summary>The user's answer to the topmost box (Cancel on an OK-only box is the Back key's answer).</summary>
        internal static bool Answer(MessageBoxResult result)
        {
            lock (Open)
            {
                if (Open.Count == 0)
                    return false;
                Open[Open.Count - 1].Answer = result;
                return true;
            }
        }

        internal static void AnswerAll(MessageBoxResult result)
        {
            lock (Open)
                foreach (var b in Open)
                    b.Answer = result;
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) { Stream = stream; }
        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}
