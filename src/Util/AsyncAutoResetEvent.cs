/*
 * An auto-reset signal whose waiters can either block a thread or await a task. One lock guards a
 * flag and a first-in-first-out queue of per-waiter entries. A wait consumes the flag if it is
 * set, otherwise it queues an entry. Set hands the signal to the oldest queued entry, or stores it
 * in the flag when none is queued. A timed-out wait withdraws its entry, but if Set has already
 * dequeued that entry, the wait reports success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    public class AsyncAutoResetEvent
    {
        private readonly object _lock = new object();
        private readonly Queue<ResetEventPair> _waitEvents = new Queue<ResetEventPair>();
        private bool _set;

        public AsyncAutoResetEvent(bool set)
        {
            _set = set;
        }

        public bool WaitOne(int timeout = 0)
        {
            ResetEventPair resetEventPair;
            lock (_lock)
            {
                if (_set)
                {
                    _set = false;
                    return true;
                }

                resetEventPair = new ResetEventPair();
                _waitEvents.Enqueue(resetEventPair);
            }

            if (timeout <= 0)
                return resetEventPair.AutoResetEvent.WaitOne();
            // If Set dequeued the entry between the timeout and the withdrawal, Withdraw returns
            // true, so that signal is not lost.
            return resetEventPair.AutoResetEvent.WaitOne(timeout) || Withdraw(resetEventPair);
        }

        public async Task<bool> WaitOneAsync(int timeout = 0)
        {
            ResetEventPair resetEventPair;
            lock (_lock)
            {
                if (_set)
                {
                    _set = false;
                    return true;
                }

                resetEventPair = new ResetEventPair();
                _waitEvents.Enqueue(resetEventPair);
            }

            if (timeout > 0)
            {
                // Whichever task finishes first decides the outcome; the delay keeps running even
                // when the signal wins.
                var completed = await Task.WhenAny(Task.Delay(timeout), resetEventPair.TaskCompletionSource.Task);
                return completed == resetEventPair.TaskCompletionSource.Task || Withdraw(resetEventPair);
            }

            return await resetEventPair.TaskCompletionSource.Task;
        }

        public void Set()
        {
            ResetEventPair resetEvent = null;
            lock (_lock)
            {
                if (_waitEvents.Count > 0)
                    resetEvent = _waitEvents.Dequeue();
                else
                    _set = true;
            }

            // The entry is signalled outside the lock. Because its completion source runs
            // continuations asynchronously, awaiters do not resume inside this call.
            resetEvent?.Set();
        }

        /// <summary>
        /// Takes the entry of a wait that timed out out of the queue, so the next Set goes to a live
        /// waiter; an entry a Set has already taken counts as signalled.
        /// </summary>
        private bool Withdraw(ResetEventPair resetEventPair)
        {
            lock (_lock)
            {
                if (!_waitEvents.Contains(resetEventPair))
                    return true;
                // Queue has no removal by value, so it is rebuilt without this entry, keeping the
                // other waiters in order.
                var remaining = _waitEvents.Where(pair => pair != resetEventPair).ToList();
                _waitEvents.Clear();
                remaining.ForEach(_waitEvents.Enqueue);
                return false;
            }
        }

        /// <summary>
        /// Each entry carries both a task and an event, so one Set completes either kind of waiter.
        /// </summary>
        private class ResetEventPair
        {
            public TaskCompletionSource<bool> TaskCompletionSource { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            public AutoResetEvent AutoResetEvent { get; } = new AutoResetEvent(false);

            public void Set()
            {
                TaskCompletionSource.SetResult(true);
                AutoResetEvent.Set();
            }
        }
    }
}
