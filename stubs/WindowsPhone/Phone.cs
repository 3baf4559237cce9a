// Stand-in for the Microsoft.Phone assemblies of Windows Phone 7.1 and the Silverlight toolkit: Pivot, ListPicker,
// ToggleSwitch, PhoneApplicationService, the application bar, the live tile (ShellTile), the scheduler and the
// background agent, launchers (e-mail, marketplace), the licence and the network type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    public class Pivot : Selector
    {
        internal override bool AlwaysSelects { get { return true; } }
    }

    public class ListPicker : Selector
    {
        public object Header { get; set; }
        internal override bool AlwaysSelects { get { return true; } }
    }

    /// <summary>The toolkit's switch: a toggle button with a header.</summary>
    public class ToggleSwitch : ToggleButton
    {
        public object Header { get; set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; internal set; }
        /// <summary>
        /// Only stores the value. On the phone, Disabled keeps the app running under the lock
        /// screen.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        /// <summary>
        /// Activated and Deactivated are never raised by this stub, unlike the phone, which raises
        /// them when the app is switched away and back.
        /// </summary>
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;
        internal void RaiseLaunching() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { Closing?.Invoke(this, new ClosingEventArgs()); }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// A plain list with no limit. The phone's application bar throws when a fifth icon button
        /// is added.
        /// </summary>
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }
        public event EventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public event EventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public Uri BackBackgroundImage { get; set; }
        public string BackContent { get; set; }
        public string BackTitle { get; set; }
    }

    public class ShellTile
    {
        internal static readonly List<ShellTile> Tiles = new List<ShellTile> { new ShellTile() };
        /// <summary>What the tile shows: each Update changes the values it sets and keeps the others.</summary>
        internal readonly StandardTileData Data = new StandardTileData();

        internal ShellTile() { }

        public static IEnumerable<ShellTile> ActiveTiles { get { return Tiles; } }

        public void Update(ShellTileData data)
        {
            var d = (StandardTileData)data;
            Data.Title = d.Title ?? Data.Title;
            Data.BackgroundImage = d.BackgroundImage ?? Data.BackgroundImage;
            Data.BackBackgroundImage = d.BackBackgroundImage ?? Data.BackBackgroundImage;
            Data.BackContent = d.BackContent ?? Data.BackContent;
            Data.BackTitle = d.BackTitle ?? Data.BackTitle;
        }
    }
}

namespace Microsoft.Phone.Scheduler
{
    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public abstract class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name) : base(name) { }
        public string Description { get; set; }
    }

    public sealed class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name) : base(name) { }
    }

    /// <summary>Keeps the app's scheduled actions by name.</summary>
    public static class ScheduledActionService
    {
        internal static readonly Dictionary<string, ScheduledAction> Actions = new Dictionary<string, ScheduledAction>();

        public static ScheduledAction Find(string name)
        {
            lock (Actions)
            {
                ScheduledAction a;
                return Actions.TryGetValue(name, out a) ? a : null;
            }
        }

        public static void Add(ScheduledAction action)
        {
            lock (Actions)
            {
                if (Actions.ContainsKey(action.Name))
                    throw new InvalidOperationException("BNS Error: The action is already scheduled");
                // No check on Description here, unlike the phone, which refuses a PeriodicTask
                // added without one.
                Actions.Add(action.Name, action);
            }
        }

        public static void Remove(string name)
        {
            lock (Actions)
                if (!Actions.Remove(name))
                    throw new InvalidOperationException("BNS Error: The action does not exist");
        }
    }

    public abstract class BackgroundAgent
    {
        internal readonly System.Threading.ManualResetEventSlim Completed = new System.Threading.ManualResetEventSlim();
        protected void NotifyComplete() { Completed.Set(); }
    }

    public abstract class ScheduledTaskAgent : BackgroundAgent
    {
        protected abstract void OnInvoke(ScheduledTask task);
        internal void Invoke(ScheduledTask task) { OnInvoke(task); }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>What the launchers opened (the phone shows it).</summary>
    internal static class Launchers
    {
        internal static readonly List<string> Opened = new List<string>();
        internal static void Open(string what) { lock (Opened) Opened.Add(what); }
    }

    public enum MarketplaceContentType
    {
        Applications = 1
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public MarketplaceContentType ContentType { get; set; }
        /// <summary>
        /// Only records a line in Launchers.Opened. The phone opens the Marketplace page instead.
        /// </summary>
        public void Show() { Launchers.Open("marketplace: " + ContentType + " " + ContentIdentifier); }
    }

    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Only records the message in Launchers.Opened. The phone opens the e-mail composer for
        /// the user to send.
        /// </summary>
        public void Show() { Launchers.Open("e-mail to " + To + "\nsubject: " + Subject + "\nbody: " + Body); }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        /// <summary>Unpaid (trial) unless a test sets it otherwise.</summary>
        public static bool Trial { get; set; } = true;

        public bool IsTrial() { return Trial; }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        Wireless80211 = 71,
        MobileBroadbandGsm = 145
    }

    public class NetworkInterface
    {
        /// <summary>The phone's connection: PHONE_NETWORK=wifi|cellular (default wifi); tests may set it.</summary>
        public static NetworkInterfaceType NetworkInterfaceType { get; set; } = FromEnvironment();

        internal static NetworkInterfaceType FromEnvironment()
        {
            return Environment.GetEnvironmentVariable("PHONE_NETWORK") == "cellular" ? NetworkInterfaceType.MobileBroadbandGsm : NetworkInterfaceType.Wireless80211;
        }
    }
}
