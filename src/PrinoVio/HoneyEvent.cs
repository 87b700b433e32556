/*
 * Wraps one event so callers can subscribe handlers and raise it with a sender and an argument.
 */
using UnityEngine;

namespace PrinoVio
{
    public class HoneyEvent
    {
        public event EventFunction handler;

        public void TriggerEvent(object sender, object args)
        {
            // With no subscribers the event is null, and invoking it would throw.
            if (handler != null)
            {
                handler(sender, args);
            }
        }
    }
}
