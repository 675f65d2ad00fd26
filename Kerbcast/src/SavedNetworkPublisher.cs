/*
 * Passes JSON to the supplied writer, skipping text equal to the last successful write unless
 * forced; Stop writes once more and then blocks all further writing.
 */
namespace Kerbcast
{
    // The writer is passed in, so no path belongs here.
    internal sealed class SavedNetworkPublisher
    {
        private readonly System.Func<string, bool> _write;
        private string _written;
        public bool Stopped { get; private set; }

        public SavedNetworkPublisher(System.Func<string, bool> write) { _write = write; }

        public void Publish(string json, bool force)
        {
            if (Stopped || (!force && json == _written)) return;
            // A failed write keeps _written, so the same text is tried again.
            if (_write(json)) _written = json;
        }

        public void Stop(string json)
        {
            if (Stopped) return;
            Stopped = true;
            if (_write(json)) _written = json;
        }
    }
}
