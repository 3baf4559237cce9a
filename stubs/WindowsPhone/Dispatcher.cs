// Stand-in for Silverlight's System.Windows.Threading.Dispatcher: the phone's one UI thread, which runs what is posted
// to it in order; a message box pumps it in a nested loop until answered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        internal static readonly Dispatcher Ui = new Dispatcher();

        readonly Queue<Action> queue = new Queue<Action>();
        readonly object gate = new object();
        readonly Thread thread;
        readonly Stopwatch clock = Stopwatch.StartNew();
        int running, modal;
        long lastWork;

        /// <summary>What the last unhandled exception on the UI thread was (the app crashed with it).</summary>
        internal Exception Crash;

        Dispatcher()
        {
            thread = new Thread(() => { while (true) RunOne(Timeout.Infinite); }) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public void BeginInvoke(Action a)
        {
            lock (gate)
            {
                queue.Enqueue(a);
                lastWork = clock.ElapsedMilliseconds;
                Monitor.PulseAll(gate);
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        bool RunOne(int timeout)
        {
            Action a;
            lock (gate)
            {
                while (queue.Count == 0)
                    if (!Monitor.Wait(gate, timeout))
                        return false;
                a = queue.Dequeue();
                running++;
            }
            try
            {
                a();
            }
            catch (Exception e)
            {
                if (Application.Current == null || !Application.Current.RaiseUnhandledException(e))
                    Crash = Crash ?? e;
            }
            finally
            {
                lock (gate)
                {
                    running--;
                    lastWork = clock.ElapsedMilliseconds;
                }
            }
            return true;
        }

        /// <summary>A nested loop on the UI thread, run until done() (as a modal message box does).</summary>
        internal void PushFrame(Func<bool> done)
        {
            if (!CheckAccess())
            {
                while (!done())
                    Thread.Sleep(20);
                return;
            }
            lock (gate)
                modal++;
            try
            {
                while (!done())
                    RunOne(50);
            }
            finally
            {
                lock (gate)
                    modal--;
            }
        }

        /// <summary>Nothing queued, nothing running but waiting in a nested loop, and quiet for quietMs.</summary>
        internal bool IsIdle(int quietMs)
        {
            lock (gate)
                return queue.Count == 0 && running == modal && clock.ElapsedMilliseconds - lastWork >= quietMs;
        }

        /// <summary>Drops what is queued once the running work has ended (open message boxes are answered first).</summary>
        internal void Reset()
        {
            MessageBox.AnswerAll(MessageBoxResult.None);
            for (int i = 0; i < 500; i++)
            {
                lock (gate)
                    if (running == 0)
                    {
                        queue.Clear();
                        break;
                    }
                Thread.Sleep(10);
            }
            Crash = null;
        }
    }
}
