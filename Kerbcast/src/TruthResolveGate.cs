/*
 * Defers an action while a condition is false. Changed runs it at once when the condition holds or
 * none was given, and otherwise marks it pending. BeforeRead retries a pending action before a
 * read.
 */
using System;

namespace Kerbcast
{
    internal sealed class TruthResolveGate
    {
        private readonly Func<bool> _truthActive;
        private readonly Action _resolve;
        private bool _pending;

        public TruthResolveGate(Func<bool> truthActive, Action resolve)
        {
            _truthActive = truthActive;
            _resolve = resolve;
        }

        public bool Pending { get { return _pending; } }

        public void Changed()
        {
            if (_truthActive != null && !_truthActive())
            {
                _pending = true;
                return;
            }
            _pending = false;
            _resolve();
        }

        public void BeforeRead()
        {
            if (_pending) Changed();
        }
    }
}
