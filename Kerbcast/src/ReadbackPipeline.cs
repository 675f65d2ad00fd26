using System;
using HullcamVDS;
using UnityEngine;

namespace Kerbcast
{
    // Writes whether any capture is still on the GPU, as "1" or "0" with no trailing newline.
    // The value goes to a temporary file first and then replaces the target.
    internal static class InFlightSignal
    {
        public static string Format(bool inFlight)
        {
            return inFlight ? "1" : "0";
        }

        public static void Write(string path, bool inFlight)
        {
            // Writing to a temporary file and then moving it means a reader sees a whole old
            // value, a whole new value, or briefly no file, but never a half-written one.
            string tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, Format(inFlight));
            // File.Move in .NET Framework throws when the target exists, so the old file is
            // removed first.
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }
    }

    // The readbacks the pipeline has issued and not yet come back, oldest first, with the
    // dimensions each must be decoded to and the frame it was issued on. The count is bounded
    // by the capacity given at construction; issuing beyond it throws.
    //
    // The dimensions are recorded per issue because one capture texture is reused, so an
    // earlier readback would otherwise be decoded to whatever dimensions the texture holds
    // when it returns.
    public sealed class InFlightReadbacks
    {
        private readonly int[] _width;
        private readonly int[] _height;
        private readonly int[] _issuedFrame;
        private int _oldest;
        private int _count;

        public InFlightReadbacks(int capacity)
        {
            // A capacity of zero would make the slot arithmetic divide by zero.
            if (capacity < 1)
                throw new ArgumentOutOfRangeException("capacity");
            _width = new int[capacity];
            _height = new int[capacity];
            _issuedFrame = new int[capacity];
        }

        public int Capacity { get { return _width.Length; } }
        public int Count { get { return _count; } }

        public bool Full { get { return _count == _width.Length; } }

        // The dimensions the next issued readback is recorded with.
        public int CurrentWidth { get; private set; }
        public int CurrentHeight { get; private set; }
        public void SetCurrent(int width, int height) { CurrentWidth = width; CurrentHeight = height; }

        // -1 when nothing is in flight.
        public int Oldest { get { return _count > 0 ? _oldest : -1; } }
        public int Width(int slot) { return _width[slot]; }
        public int Height(int slot) { return _height[slot]; }
        public int IssuedFrame(int slot) { return _issuedFrame[slot]; }

        // Whether the oldest readback has been waiting at least maxFrames frames.
        public bool OldestOverdue(int frame, int maxFrames)
        {
            // For example, a readback issued on frame 100 is overdue at frame 103 with maxFrames
            // 3.
            return _count > 0 && frame - _issuedFrame[_oldest] >= maxFrames;
        }

        public int Issue(int frame)
        {
            if (Full)
                throw new InvalidOperationException("every readback slot is in flight");
            // This is a ring buffer. With capacity 3, oldest 2 and count 2, the next slot is
            // (2+2)%3 = 1.
            int slot = (_oldest + _count) % _width.Length;
            // Both dimensions are 0 until SetCurrent has been called.
            _width[slot] = CurrentWidth;
            _height[slot] = CurrentHeight;
            _issuedFrame[slot] = frame;
            ++_count;
            return slot;
        }

        // Retires the oldest readback; does nothing when none is in flight.
        public void Land()
        {
            if (_count == 0)
                return;
            // The retired slot's data is left in place and is overwritten by a later Issue.
            _oldest = (_oldest + 1) % _width.Length;
            --_count;
        }
    }
}
