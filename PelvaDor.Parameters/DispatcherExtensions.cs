/*
 * Extension methods that run an action on a WPF Dispatcher's thread. AlwaysBeginInvoke queues the
 * action and returns at once. The InvokeIfNeeded overloads call the action directly when the
 * caller is already on the dispatcher's thread. Otherwise they block in Dispatcher.Invoke until
 * the action has run, so the caller sees its effects when the call returns.
 */
using System;
using System.Windows.Threading;

namespace PelvaDor.Parameters
{

    public static class DispatcherExtensions
    {

        /// <summary>
        /// Queues the action on the dispatcher without waiting for it to run.
        /// </summary>
        /// <param name="whatToDo">Action to run</param>
        /// <param name="dispatcher">Dispatcher to run the action on</param>
        public static void AlwaysBeginInvoke(this Dispatcher dispatcher, Action whatToDo)
        {
            dispatcher.BeginInvoke(whatToDo);
        }

        public static void InvokeIfNeeded(this Dispatcher dispatcher, Action whatToDo)
        {
            // CheckAccess is true only on the thread that owns the dispatcher, so the direct call
            // skips the dispatcher queue.
            if (dispatcher.CheckAccess())
            {
                whatToDo();
            }
            else
            {
                dispatcher.Invoke(whatToDo);
            }
        }

        public static void InvokeIfNeeded<T>(this Dispatcher dispatcher, Action<T> whatToDo, T parm)
        {
            if (dispatcher.CheckAccess())
            {
                whatToDo(parm);
            }
            else
            {
                // The argument goes through Invoke's delegate-plus-arguments overload, and the
                // dispatcher thread then calls whatToDo with it.
                dispatcher.Invoke(whatToDo, parm);
            }
        }

        public static void InvokeIfNeeded<T1, T2>(this Dispatcher dispatcher, Action<T1,T2> whatToDo, T1 parm1, T2 parm2)
        {
            if (dispatcher.CheckAccess())
            {
                whatToDo(parm1, parm2);
            }
            else
            {
                dispatcher.Invoke(whatToDo, parm1, parm2);
            }
        }

    }
}
