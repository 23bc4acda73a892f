/*
 * Keeps a weakly held list of settings listeners and, while any entry is registered, polls the
 * analysis settings version once a second on a dispatcher timer. Register and Unregister edit the
 * list under one lock and start or stop the timer. Each tick prunes collected listeners, compares
 * the version and, on a change, calls every live listener outside the lock. Several changes
 * between two ticks are merged into one notification, since only the latest version is kept.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using MSSQLTool;

namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>
    /// Notifies the editor when the analysis settings change, so open buffers
    /// recolor live. Listeners are held weakly, and the settings version is
    /// polled on one shared one-second timer.
    /// </summary>
    internal static class AnalysisSettingsWatcher
    {
        /// <summary>
        /// Guards Listeners, version and timer; the helpers that touch them are called with it
        /// held.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Weak references let an editor object be collected without unregistering; dead entries
        /// are dropped by Prune and by Unregister.
        /// </summary>
        private static readonly List<WeakReference<IAnalysisSettingsListener>> Listeners =
            new List<WeakReference<IAnalysisSettingsListener>>();
        /// <summary>
        /// Last version seen. Any difference counts as a change: if it is 5 and the settings move
        /// to 7 between ticks, listeners get one call and it becomes 7.
        /// </summary>
        private static int version = SettingsManager.AnalysisSettingsVersion;
        private static DispatcherTimer timer;

        public static void Register(IAnalysisSettingsListener listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (Sync)
            {
                // Pruning first keeps dead entries out of the Count == 1 test below, so the first
                // live registration after every listener was collected still resets the version.
                Prune();
                // A listener already present by reference is not added again, so it gets one call
                // per change.
                for (int i = 0; i < Listeners.Count; i++)
                {
                    if (Listeners[i].TryGetTarget(out IAnalysisSettingsListener existing) &&
                        ReferenceEquals(existing, listener))
                    {
                        return;
                    }
                }

                Listeners.Add(new WeakReference<IAnalysisSettingsListener>(listener));
                // Resetting the version on the first registration means a change made before any
                // listener existed does not trigger a notification on the next tick; a change
                // still pending for registered listeners is kept.
                if (Listeners.Count == 1)
                {
                    version = SettingsManager.AnalysisSettingsVersion;
                }

                EnsureTimer();
            }
        }

        public static void Unregister(IAnalysisSettingsListener listener)
        {
            if (listener == null)
            {
                return;
            }

            lock (Sync)
            {
                // Walks backwards so RemoveAt skips nothing; dead references are removed in the
                // same pass.
                for (int i = Listeners.Count - 1; i >= 0; i--)
                {
                    if (!Listeners[i].TryGetTarget(out IAnalysisSettingsListener existing) ||
                        ReferenceEquals(existing, listener))
                    {
                        Listeners.RemoveAt(i);
                    }
                }

                if (Listeners.Count == 0)
                {
                    StopTimer();
                }
            }
        }

        private static void EnsureTimer()
        {
            if (timer != null)
            {
                return;
            }

            // Bound to the dispatcher of the thread that registers while no timer exists, so ticks
            // and listener calls run there; Background priority keeps polling behind input and
            // rendering.
            timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            timer.Tick += OnTick;
            timer.Start();
        }

        private static void StopTimer()
        {
            if (timer == null)
            {
                return;
            }

            timer.Stop();
            timer.Tick -= OnTick;
            timer = null;
        }

        private static void OnTick(object sender, EventArgs e)
        {
            List<IAnalysisSettingsListener> snapshot;
            bool changed;
            lock (Sync)
            {
                Prune();
                if (Listeners.Count == 0)
                {
                    StopTimer();
                    return;
                }

                int current = SettingsManager.AnalysisSettingsVersion;
                changed = current != version;
                if (changed)
                {
                    version = current;
                }

                // The copy lets listeners be called outside the lock, so a listener that registers
                // or unregisters during its callback does not alter the list being walked.
                snapshot = changed ? Snapshot() : null;
            }

            if (!changed || snapshot == null)
            {
                return;
            }

            // An exception from one listener is reported and the rest are still called.
            foreach (IAnalysisSettingsListener listener in snapshot)
            {
                try
                {
                    listener.OnAnalysisSettingsChanged();
                }
                catch (Exception ex)
                {
                    FeatureDiagnostics.Report("SQL Diagnostics", "The analysis settings listener failed", ex);
                }
            }
        }

        private static void Prune()
        {
            for (int i = Listeners.Count - 1; i >= 0; i--)
            {
                if (!Listeners[i].TryGetTarget(out IAnalysisSettingsListener ignored))
                {
                    Listeners.RemoveAt(i);
                }
            }
        }

        private static List<IAnalysisSettingsListener> Snapshot()
        {
            var listeners = new List<IAnalysisSettingsListener>(Listeners.Count);
            foreach (WeakReference<IAnalysisSettingsListener> reference in Listeners)
            {
                if (reference.TryGetTarget(out IAnalysisSettingsListener listener))
                {
                    listeners.Add(listener);
                }
            }

            return listeners;
        }
    }
}
