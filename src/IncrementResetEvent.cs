/*
 * Tracks a count of outstanding work on top of a manual-reset event. The first Increment from zero
 * closes the event, each Set counts one down, and reaching zero opens it again so that a WaitAll
 * caller is released.
 */
using System.Threading;

namespace ReLauncher
{
    class IncrementResetEvent
    {
        private readonly ManualResetEvent _manualResetEvent;

        private int _count;

        public IncrementResetEvent(bool initialState)
        {
            _manualResetEvent = new ManualResetEvent(initialState);
        }

        public void Increment()
        {
            lock (this)
            {
                if (_count < 0) _count = 0;

                // Only the step from zero to one closes the event; later increments just add to
                // the count.
                if (_count == 0) _manualResetEvent.Reset();

                _count = _count + 1;
            }
        }

        public void Set()
        {
            lock (this)
            {
                _count = _count - 1;
                if (_count < 0) _count = 0;
                if (_count == 0) _manualResetEvent.Set();
            }
        }

        public void WaitAll()
        {
            _manualResetEvent.WaitOne();
            _manualResetEvent.Reset();
        }

        public void WaitAll(int millisecondsTimeout)
        {
            _manualResetEvent.WaitOne(millisecondsTimeout);
            // The event is closed again whether the wait was signalled or timed out.
            _manualResetEvent.Reset();
        }
    }
}
