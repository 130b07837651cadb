/*
 * Dispatcher helpers that run an action on the dispatcher's thread and call it directly when the
 * caller is already on that thread.
 */
using System;
using System.Windows.Threading;

namespace FirmwareUpdater
{
    public static class ExtensionMethods
    {
        public static void InvokeIfNecessary(this Dispatcher dispatcher, Action action)
        {
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Off the dispatcher thread, the action is queued and this returns at once; on that
        /// thread, the action runs before this returns.
        /// </summary>
        public static void BeginInvokeIfNecessary(this Dispatcher dispatcher, Action action)
        {
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        public static void BeginInvoke(this Dispatcher dispatcher, Action action)
        {
            dispatcher.BeginInvoke(action);
        }

    }
}
