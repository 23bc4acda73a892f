/*
 * Caches the most recent completion debug report and passes each published report to registered
 * handlers, with all shared state guarded by one lock. Publish records and delivers a report only
 * when at least one handler is subscribed and either Follow is on or the call is forced. Latest
 * lets a newly opened viewer catch up on what was missed.
 */
using System;
using System.Collections.Generic;

namespace MSSQLTool.Completion
{
    // 当前进程级的补全调试缓存。
    internal static class CompletionDebugStore
    {
        private static readonly object Gate = new object();
        private static readonly List<Action<CompletionDebugReport>> Subscribers = new List<Action<CompletionDebugReport>>();
        private static CompletionDebugReport latest;
        private static bool follow = true;

        // 无订阅就跳过报告的构建开销
        internal static bool HasSubscribers
        {
            get { lock (Gate) return Subscribers.Count > 0; }
        }

        internal static bool Follow
        {
            get { lock (Gate) return follow; }
            set { lock (Gate) follow = value; }
        }

        // 窗口打开时补上缓存里最近的一次
        internal static CompletionDebugReport Latest
        {
            get { lock (Gate) return latest; }
        }

        internal static void Subscribe(Action<CompletionDebugReport> handler)
        {
            if (handler == null)
            {
                return;
            }
            lock (Gate)
            {
                // Delegates compare by method and target, so subscribing the same handler twice
                // still yields one delivery per Publish.
                if (!Subscribers.Contains(handler))
                {
                    Subscribers.Add(handler);
                }
            }
        }

        internal static void Unsubscribe(Action<CompletionDebugReport> handler)
        {
            if (handler == null)
            {
                return;
            }
            lock (Gate)
            {
                Subscribers.Remove(handler);
            }
        }

        // force：显式触发不受 Follow 控制
        internal static void Publish(CompletionDebugReport report, bool force = false)
        {
            if (report == null)
            {
                return;
            }
            Action<CompletionDebugReport>[] targets;
            lock (Gate)
            {
                // When this returns early, latest is not updated either, so Latest keeps the
                // previous report.
                if (Subscribers.Count == 0 || (!force && !follow))
                {
                    return;
                }
                latest = report;
                // Handlers run on this snapshot after the lock is released, so a handler may
                // subscribe or unsubscribe without deadlocking or disturbing the loop.
                targets = Subscribers.ToArray();
            }
            foreach (Action<CompletionDebugReport> target in targets)
            {
                try
                {
                    target(report);
                }
                catch (Exception)
                {
                    // 单个订阅者异常不影响其余订阅者
                }
            }
        }

        internal static void Clear()
        {
            lock (Gate)
            {
                // Subscribers are kept, and only the cached report is dropped.
                latest = null;
            }
        }
    }
}
