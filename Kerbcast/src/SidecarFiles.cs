using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Kerbcast
{
    // The files the mod and the streaming sidecar share in the ring folder, defined once here.
    // Free of engine and game types: the stand-in sidecar (stubs/sidecar) compiles this file too.
    // Every number is little-endian.
    internal static class SidecarFiles
    {
        // Per camera, named by its flight id (the names CameraTeardown sweeps).
        public static string RingPath(string dir, uint flightId) => Path.Combine(dir, Id(flightId) + ".ring");
        public static string InfoPath(string dir, uint flightId) => Path.Combine(dir, Id(flightId) + ".info.json");
        public static string ControlPath(string dir, uint flightId) => Path.Combine(dir, Id(flightId) + ".control.bin");
        // The sidecar's hand-over to the mod; see AppendInbox.
        public static string InboxPath(string dir) => Path.Combine(dir, "inbox.txt");

        private static string Id(uint flightId) => flightId.ToString(CultureInfo.InvariantCulture);

        // A manifest or list written whole beside, then moved over, so the sidecar never reads half of it.
        public static void WriteWhole(string path, string text)
        {
            File.WriteAllText(path + ".tmp", text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        // ---- <flightId>.control.bin: the viewer's controls (ControlSnapshot), written by the sidecar.
        //  0 magic u32 "KCCT"     4 version i32     8 Seq i64        16 FieldsPresent u32
        // 20 Subscribed u32      24 LayersMask u32 28 Width u32     32 Height u32
        // 36 Fov f32             40 PanYaw f32     44 PanPitch f32  48 PanYawRate f32
        // 52 PanPitchRate f32    56 ZoomRate f32   60 PanSeq u32    64 FovSeq u32
        // 68 ViewerLevel u32     72 TrackMode u32  76 TrackSeq u32  80 CaptureFps f32
        // 84 SizeHeld u32        88 Seq again i64 (a read whose two Seq differ was torn; 96 bytes)
        // A nullable field is present when its bit is set in FieldsPresent; HasLayers is Layers.
        public const uint ControlMagic = 0x5443434B;
        public const int ControlVersion = 1;
        public const int ControlBytes = 96;

        [Flags]
        public enum ControlField : uint
        {
            Layers = 1, Width = 2, Height = 4, Fov = 8, PanYaw = 16, PanPitch = 32, PanYawRate = 64,
            PanPitchRate = 128, ZoomRate = 256, ViewerLevel = 512, TrackMode = 1024, CaptureFps = 2048,
        }

        // The mod's read, each frame. False when there is no file yet, or it is short, foreign or
        // caught mid-write.
        public static bool TryReadControl(string path, out ControlSnapshot s)
        {
            s = default(ControlSnapshot);
            byte[] b = new byte[ControlBytes];
            try
            {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int n = 0, got;
                    while (n < b.Length && (got = f.Read(b, n, b.Length - n)) > 0) n += got;
                    if (n < b.Length) return false;
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            var r = new BinaryReader(new MemoryStream(b));
            if (r.ReadUInt32() != ControlMagic || r.ReadInt32() != ControlVersion) return false;
            long seq = r.ReadInt64();
            uint p = r.ReadUInt32();
            s.Seq = seq;
            s.Subscribed = r.ReadUInt32() != 0;
            s.HasLayers = Has(p, ControlField.Layers);
            s.LayersMask = r.ReadUInt32();
            s.Width = U(r, p, ControlField.Width);
            s.Height = U(r, p, ControlField.Height);
            s.Fov = F(r, p, ControlField.Fov);
            s.PanYaw = F(r, p, ControlField.PanYaw);
            s.PanPitch = F(r, p, ControlField.PanPitch);
            s.PanYawRate = F(r, p, ControlField.PanYawRate);
            s.PanPitchRate = F(r, p, ControlField.PanPitchRate);
            s.ZoomRate = F(r, p, ControlField.ZoomRate);
            s.PanSeq = r.ReadUInt32();
            s.FovSeq = r.ReadUInt32();
            s.ViewerLevel = U(r, p, ControlField.ViewerLevel);
            s.TrackMode = U(r, p, ControlField.TrackMode);
            s.TrackSeq = r.ReadUInt32();
            s.CaptureFps = F(r, p, ControlField.CaptureFps);
            s.SizeHeld = r.ReadUInt32() != 0;
            return r.ReadInt64() == seq;
        }

        // The sidecar's write: FieldsPresent is made from which fields are set; Seq is written as given.
        public static void WriteControl(string path, ControlSnapshot s)
        {
            uint p = (s.HasLayers ? (uint)ControlField.Layers : 0)
                | Bit(s.Width, ControlField.Width) | Bit(s.Height, ControlField.Height) | Bit(s.Fov, ControlField.Fov)
                | Bit(s.PanYaw, ControlField.PanYaw) | Bit(s.PanPitch, ControlField.PanPitch)
                | Bit(s.PanYawRate, ControlField.PanYawRate) | Bit(s.PanPitchRate, ControlField.PanPitchRate)
                | Bit(s.ZoomRate, ControlField.ZoomRate) | Bit(s.ViewerLevel, ControlField.ViewerLevel)
                | Bit(s.TrackMode, ControlField.TrackMode) | Bit(s.CaptureFps, ControlField.CaptureFps);
            var m = new MemoryStream(ControlBytes);
            var w = new BinaryWriter(m);
            w.Write(ControlMagic); w.Write(ControlVersion); w.Write(s.Seq); w.Write(p);
            w.Write(s.Subscribed ? 1u : 0u); w.Write(s.LayersMask);
            w.Write(s.Width ?? 0); w.Write(s.Height ?? 0);
            w.Write(s.Fov ?? 0f); w.Write(s.PanYaw ?? 0f); w.Write(s.PanPitch ?? 0f);
            w.Write(s.PanYawRate ?? 0f); w.Write(s.PanPitchRate ?? 0f); w.Write(s.ZoomRate ?? 0f);
            w.Write(s.PanSeq); w.Write(s.FovSeq);
            w.Write(s.ViewerLevel ?? 0); w.Write(s.TrackMode ?? 0); w.Write(s.TrackSeq);
            w.Write(s.CaptureFps ?? 0f); w.Write(s.SizeHeld ? 1u : 0u); w.Write(s.Seq);
            w.Flush();
            // One write in place, so the mod sees the old bytes or the new ones, or a torn mix it
            // refuses by the two Seq.
            using (var f = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                f.Write(m.GetBuffer(), 0, ControlBytes);
                f.SetLength(ControlBytes);
            }
        }

        private static bool Has(uint present, ControlField f) => (present & (uint)f) != 0;
        private static uint? U(BinaryReader r, uint p, ControlField f) { uint v = r.ReadUInt32(); return Has(p, f) ? v : (uint?)null; }
        private static float? F(BinaryReader r, uint p, ControlField f) { float v = r.ReadSingle(); return Has(p, f) ? v : (float?)null; }
        private static uint Bit<T>(T? v, ControlField f) where T : struct => v.HasValue ? (uint)f : 0;

        // ---- inbox.txt: viewer requests and peer anchors, from the sidecar to the mod. One record a
        // line: its kind, a tab, and the JSON the viewer posted, on one line. The sidecar appends;
        // the mod takes every line and empties the file. Both hold the file exclusively meanwhile.
        public const string RequestKind = "request";   // a CommandCameraRequest's JSON
        public const string AnchorsKind = "anchors";   // a stream-list POST, for AnchorRegistry.ParseRemote

        public struct InboxRecord
        {
            public string Kind;
            public string Json;
        }

        // The sidecar's append; false when the mod held the file for the whole wait.
        public static bool AppendInbox(string dir, string kind, string json)
        {
            // JSON allows whitespace for a raw line break, and no string holds one.
            string line = kind + "\t" + json.Replace('\r', ' ').Replace('\n', ' ') + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    using (var f = new FileStream(InboxPath(dir), FileMode.Append, FileAccess.Write, FileShare.None))
                        f.Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (IOException) { System.Threading.Thread.Sleep(10); }
            }
            return false;
        }

        // The mod's read, each frame: the records in the order they came, and the file emptied.
        // Nothing when the sidecar is writing it; they come the next frame.
        public static List<InboxRecord> TakeInbox(string dir)
        {
            var records = new List<InboxRecord>();
            string path = InboxPath(dir);
            if (!File.Exists(path)) return records;
            string text;
            try
            {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    if (f.Length == 0) return records;
                    byte[] b = new byte[f.Length];
                    int n = 0, got;
                    while (n < b.Length && (got = f.Read(b, n, b.Length - n)) > 0) n += got;
                    f.SetLength(0);
                    text = Encoding.UTF8.GetString(b, 0, n);
                }
            }
            catch (IOException) { return records; }
            foreach (string line in text.Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;
                records.Add(new InboxRecord { Kind = line.Substring(0, tab), Json = line.Substring(tab + 1).TrimEnd('\r') });
            }
            return records;
        }
    }

    // ---- <flightId>.ring: a camera's newest frames, written by the mod, read by the sidecar.
    // Header (44 bytes):
    //  0 magic u32 "KCRG"  4 version i32  8 width i32  12 height i32 (the largest frame)
    // 16 bytes per pixel i32 (4: RGBA, 8 bits each)    20 row order i32 (1: top row first,
    //    as CaptureOrientation hands the readback over)
    // 24 slots i32        28 slot bytes i32  32 meta slot bytes i32  36 newest sequence i64 (0: none yet)
    // Slot i at 44 + i * slot bytes; a frame of sequence q (from 1) goes to slot (q - 1) % slots:
    //  0 sequence i64 (0 while the slot is being written)  8 width i32  12 height i32
    // 16 field of view f32 (degrees)  20 live light time f64 (s)  28 metadata length i32
    // 32 metadata JSON (meta slot bytes)  then the pixels, width * height * 4 bytes.
    internal sealed class FrameRing : IDisposable
    {
        public const uint Magic = 0x4752434B;
        public const int Version = 1;
        public const int HeaderBytes = 44;
        public const int SlotHeaderBytes = 32;
        public const int BytesPerPixel = 4;
        public const int TopRowFirst = 1;

        private readonly FileStream _file;
        private readonly BinaryWriter _w;
        private readonly int _slots, _width, _height, _metaSlotBytes, _slotBytes;

        // The sequence of the newest frame written, 0 before the first.
        public long Sequence { get; private set; }

        // Creates the file afresh, sized for slots frames of up to width x height.
        public FrameRing(string path, int slots, int width, int height, int metaSlotBytes)
        {
            _slots = slots; _width = width; _height = height; _metaSlotBytes = metaSlotBytes;
            _slotBytes = SlotHeaderBytes + metaSlotBytes + width * height * BytesPerPixel;
            _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            _file.SetLength(HeaderBytes + (long)slots * _slotBytes);
            _w = new BinaryWriter(_file);
            _w.Write(Magic); _w.Write(Version); _w.Write(width); _w.Write(height);
            _w.Write(BytesPerPixel); _w.Write(TopRowFirst);
            _w.Write(slots); _w.Write(_slotBytes); _w.Write(metaSlotBytes); _w.Write(0L);
            _w.Flush();
        }

        // Writes one frame: width * height RGBA pixels from pixels, and metaLength bytes of meta
        // (FrameMeta.Json and Length).
        public void Write(byte[] pixels, int width, int height, float fovDeg, double liveLightTimeS, byte[] meta, int metaLength)
        {
            if (width > _width || height > _height)
                throw new ArgumentException("frame " + width + "x" + height + " exceeds the ring's " + _width + "x" + _height);
            long seq = Sequence + 1;
            long at = HeaderBytes + (seq - 1) % _slots * _slotBytes;
            _file.Position = at;
            _w.Write(0L);
            _w.Write(width); _w.Write(height); _w.Write(fovDeg); _w.Write(liveLightTimeS); _w.Write(metaLength);
            if (metaLength > 0) _w.Write(meta, 0, metaLength);
            _file.Position = at + SlotHeaderBytes + _metaSlotBytes;
            _w.Write(pixels, 0, width * height * BytesPerPixel);
            _file.Position = at;
            _w.Write(seq);
            _file.Position = 36;
            _w.Write(seq);
            _w.Flush();
            Sequence = seq;
        }

        public void Dispose() => _file.Dispose();

        // The newest whole frame of the ring at path, or null when there is none (no file, not a
        // ring, nothing written yet, or overwritten while read three times over).
        public static RingFrame ReadNewest(string path)
        {
            try
            {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var r = new BinaryReader(f);
                    if (f.Length < HeaderBytes || r.ReadUInt32() != Magic || r.ReadInt32() != Version) return null;
                    f.Position = 20;
                    bool topRowFirst = r.ReadInt32() == TopRowFirst;
                    int slots = r.ReadInt32(), slotBytes = r.ReadInt32(), metaSlotBytes = r.ReadInt32();
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        f.Position = 36;
                        long seq = r.ReadInt64();
                        if (seq <= 0) return null;
                        long at = HeaderBytes + (seq - 1) % slots * slotBytes;
                        f.Position = at;
                        if (r.ReadInt64() != seq) continue;
                        var frame = new RingFrame { Sequence = seq, TopRowFirst = topRowFirst };
                        frame.Width = r.ReadInt32(); frame.Height = r.ReadInt32();
                        frame.FovDeg = r.ReadSingle(); frame.LiveLightTimeS = r.ReadDouble();
                        int metaLength = r.ReadInt32();
                        frame.Meta = metaLength > 0 ? r.ReadBytes(metaLength) : null;
                        f.Position = at + SlotHeaderBytes + metaSlotBytes;
                        frame.Pixels = r.ReadBytes(frame.Width * frame.Height * BytesPerPixel);
                        f.Position = at;
                        if (r.ReadInt64() == seq) return frame;
                    }
                    return null;
                }
            }
            catch (IOException) { return null; }
        }
    }

    // One frame as read from a ring.
    internal sealed class RingFrame
    {
        public long Sequence;
        public int Width, Height;
        public bool TopRowFirst;
        public float FovDeg;
        public double LiveLightTimeS;
        // The frame's metadata JSON (UTF-8), or null when it had none.
        public byte[] Meta;
        // Width * Height RGBA pixels.
        public byte[] Pixels;
    }
}
