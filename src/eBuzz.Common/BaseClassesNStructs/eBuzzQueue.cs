/*
 * Holds outbound messages in a thread-safe first-in-first-out queue. After each add it raises
 * enqueueEvent. The event carries no data, so a listener must pull messages itself with TryDequeue
 * until it returns false.
 */
using System;
using System.Collections.Concurrent;

namespace eBuzz.BaseClassesNStructs
{
    public delegate void eBuzzOutBoundMessageQEnqueueEventHandler(eBuzzOutBoundMessageEventArgs e);

    public class eBuzzOutBoundMessageEventArgs : EventArgs
    {
    }

    public abstract class eBuzzQueue
    {
    }

    public class eBuzzOutBoundMessageQueue : eBuzzQueue
    {
        private ConcurrentQueue<eBuzzOutBoundMessage> messageQueue = new ConcurrentQueue<eBuzzOutBoundMessage>();

        public event eBuzzOutBoundMessageQEnqueueEventHandler enqueueEvent;

        public void Enqueue(eBuzzOutBoundMessage oMessage)
        {
            messageQueue.Enqueue(oMessage);
            // The event fires only after the item is queued, so a handler that dequeues at once
            // finds it. With no subscriber the message simply waits.
            enqueueEvent?.Invoke(new eBuzzOutBoundMessageEventArgs());
        }

        public bool TryDequeue(out eBuzzOutBoundMessage oMessage)
        {
            return messageQueue.TryDequeue(out oMessage);
        }

        public bool IsEmpty
        {
            get { return messageQueue.IsEmpty; }
        }
    }
}
