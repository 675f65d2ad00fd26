using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace Kerbcast
{
    /// A change counter in a shared file: a magic word followed by a 64-bit count,
    /// reached through a raw pointer into the mapping, since MemoryMappedViewAccessor has
    /// no interlocked operation.
    internal sealed class ChangeSignal : IDisposable
    {
        public const ulong Magic = 0x0000_3147_4953_434BUL; // "KCSIG1" in little-endian bytes
        public const int Size = sizeof(ulong) + sizeof(long);

        readonly MemoryMappedFile _mmf;
        readonly MemoryMappedViewAccessor _view;
        /// <summary>
        /// Points at the count, eight bytes in, just after the magic word; valid only while the
        /// pointer acquired on the view is held.
        /// </summary>
        readonly unsafe long* _count;

        unsafe ChangeSignal(MemoryMappedFile mmf, MemoryMappedViewAccessor view)
        {
            _mmf = mmf;
            _view = view;
            byte* p = null;
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            _count = (long*)(p + sizeof(ulong));
        }

        public static ChangeSignal Open(string path)
        {
            // Missing or too-short files yield null, not an exception.
            if (!File.Exists(path) || new FileInfo(path).Length < Size) {
                return null; // missing or too short
            }
            FileStream fs = null;
            MemoryMappedFile mmf = null;
            MemoryMappedViewAccessor view = null;
            try {
                fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.ReadWrite | FileShare.Delete);
                mmf = MemoryMappedFile.CreateFromFile(fs, null, Size,
                    MemoryMappedFileAccess.ReadWrite, System.IO.HandleInheritability.None, false);
                // The stream is nulled so the catch does not dispose it a second time once the
                // mapping owns it.
                fs = null; // ownership moved to the mapping — disposed with it below
                view = mmf.CreateViewAccessor(0, Size, MemoryMappedFileAccess.ReadWrite);
                var magic = view.ReadUInt64(0);
                // A full fence, so later reads of the count are not ordered ahead of the magic
                // check.
                System.Threading.Thread.MemoryBarrier();
                if (magic != Magic) {
                    view.Dispose();
                    mmf.Dispose();
                    return null; // not a signal file
                }
                return new ChangeSignal(mmf, view);
            } catch {
                view?.Dispose();
                mmf?.Dispose();
                fs?.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The pointer is released before the view is disposed; it is not valid after this.
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _view.Dispose();
            _mmf.Dispose();
        }
    }
}
