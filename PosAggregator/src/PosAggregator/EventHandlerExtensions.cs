/*
 * Extension methods that call an event delegate only when it is non-null, so raising an event with
 * no subscribers does nothing.
 */
using System;

namespace PosAggregator
{
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// The delegate arrives as a copy in the parameter, so the null check and the call see the
        /// same subscriber list.
        /// </summary>
        public static void RaiseEvent(this EventHandler eventHandler, Object sender, EventArgs e)
        {
            if (eventHandler != null)
            {
                eventHandler(sender, e);
            }
        }

        public static void RaiseEvent<T>(this EventHandler<T> eventHandler, Object sender, T e) where T : EventArgs
        {
            if (eventHandler != null)
            {
                eventHandler(sender, e);
            }
        }
    }
}
