// Stand-in for the streaming sidecar, which is not in this project: no video, no streams. It takes
// the flags the mod's SidecarArgs builds and serves the mod's camera files over plain HTTP on
// --http-bind, reading and writing them through the mod's own SidecarFiles.cs:
//   GET  /cameras                  the cameras (<flightId>.info.json in --shm-dir) with
//                                  global.networks.json and global.sites.json as they stand
//   GET  /cameras/<id>/frame.ppm   the newest frame of the camera's ring
//   GET  /cameras/<id>/meta        that frame's metadata
//   POST /cameras/<id>/subscribe   (and /unsubscribe) writes the camera's .control.bin
//   POST /cameras/<id>/control     a JSON object of ControlSnapshot's fields, into .control.bin
//   POST /requests, POST /anchors  the body, to the mod's inbox
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Kerbcast.StandInSidecar
{
    /// <summary>
    /// Main reads only --shm-dir and --http-bind, binds a TcpListener to the host and port on
    /// either side of the last colon, and hands each accepted client to its own task. Serve reads
    /// one request (headers up to the blank line, then a Content-Length body) and has Answer route
    /// it by method and slash-split path. It then writes a single response and closes the
    /// connection; an exception becomes a 500 carrying its message, and a null body becomes a 404.
    /// Subscribe, unsubscribe and control read the camera's current ControlSnapshot, change it, add
    /// one to Seq and write it back.
    /// </summary>
    internal static class Program
    {
        static string _dir;

        static int Main(string[] args)
        {
            string bind = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--shm-dir") _dir = args[i + 1];
                if (args[i] == "--http-bind") bind = args[i + 1];
            }
            if (_dir == null || bind == null)
            {
                Console.Error.WriteLine("usage: kerbcast-sidecar --shm-dir DIR --http-bind HOST:PORT [--max-width N --max-height N ...]");
                return 2;
            }
            int colon = bind.LastIndexOf(':');
            string host = bind.Substring(0, colon).Trim('[', ']');
            IPAddress ip = IPAddress.TryParse(host, out var parsed) ? parsed : Dns.GetHostAddresses(host)[0];
            var listener = new TcpListener(ip, int.Parse(bind.Substring(colon + 1), CultureInfo.InvariantCulture));
            try { listener.Start(); }
            catch (SocketException e)
            {
                Console.Error.WriteLine("cannot serve on " + bind + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("serving " + _dir + " on http://" + bind + "/");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream net = client.GetStream())
            {
                int status = 200;
                string type = "application/json";
                byte[] body;
                try
                {
                    ReadRequest(net, out string method, out string path, out byte[] posted);
                    body = Answer(method, path.Trim('/').Split('/'), posted, ref status, ref type);
                }
                catch (Exception e)
                {
                    status = 500;
                    type = "text/plain";
                    body = Encoding.UTF8.GetBytes(e.Message);
                }
                if (body == null) { status = 404; type = "text/plain"; body = Encoding.UTF8.GetBytes("not found"); }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error")
                    + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                net.Write(head, 0, head.Length);
                net.Write(body, 0, body.Length);
            }
        }

        // The body to answer with, or null for not found.
        static byte[] Answer(string method, string[] p, byte[] posted, ref int status, ref string type)
        {
            if (method == "GET" && p.Length == 1 && p[0] == "cameras") return Utf8(Cameras());
            if (method == "POST" && p.Length == 1 && (p[0] == "requests" || p[0] == "anchors"))
            {
                string kind = p[0] == "requests" ? SidecarFiles.RequestKind : SidecarFiles.AnchorsKind;
                if (!SidecarFiles.AppendInbox(_dir, kind, Encoding.UTF8.GetString(posted))) status = 503;
                return Utf8("{\"queued\":" + (status == 200 ? "true" : "false") + "}");
            }
            if (p.Length != 3 || p[0] != "cameras" || !uint.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint id))
                return null;
            if (method == "GET" && (p[2] == "frame.ppm" || p[2] == "meta"))
            {
                RingFrame f = FrameRing.ReadNewest(SidecarFiles.RingPath(_dir, id));
                if (f == null) return null;
                if (p[2] == "meta") return Utf8(Meta(f));
                type = "image/x-portable-pixmap";
                return Ppm(f);
            }
            if (method == "POST" && (p[2] == "subscribe" || p[2] == "unsubscribe" || p[2] == "control"))
            {
                string path = SidecarFiles.ControlPath(_dir, id);
                SidecarFiles.TryReadControl(path, out ControlSnapshot s);
                if (p[2] == "control") Control(ref s, posted);
                else s.Subscribed = p[2] == "subscribe";
                s.Seq++;
                SidecarFiles.WriteControl(path, s);
                return Utf8("{\"flightId\":" + id + ",\"subscribed\":" + (s.Subscribed ? "true" : "false") + ",\"seq\":" + s.Seq + "}");
            }
            return null;
        }

        static string Cameras()
        {
            var sb = new StringBuilder("{\"cameras\":[");
            bool first = true;
            foreach (string file in Directory.Exists(_dir) ? Directory.GetFiles(_dir, "*.info.json") : new string[0])
            {
                string name = Path.GetFileName(file);
                if (!uint.TryParse(name.Substring(0, name.Length - ".info.json".Length), NumberStyles.None, CultureInfo.InvariantCulture, out uint id)) continue;
                string info = Json(file);
                if (info == null) continue;
                sb.Append(first ? "" : ",").Append("{\"flightId\":").Append(id).Append(",\"manifest\":").Append(info).Append('}');
                first = false;
            }
            sb.Append("],\"networks\":").Append(Json(Path.Combine(_dir, "global.networks.json")) ?? "null");
            sb.Append(",\"sites\":").Append(Json(Path.Combine(_dir, "global.sites.json")) ?? "null").Append('}');
            return sb.ToString();
        }

        // A file's JSON as it stands, or null when it is missing or not (yet) whole JSON.
        static string Json(string path)
        {
            try
            {
                string text = File.ReadAllText(path);
                using (JsonDocument.Parse(text)) return text;
            }
            catch (Exception) { return null; }
        }

        static string Meta(RingFrame f)
        {
            var inv = CultureInfo.InvariantCulture;
            string meta = f.Meta != null ? Encoding.UTF8.GetString(f.Meta) : "null";
            return string.Format(inv, "{{\"sequence\":{0},\"width\":{1},\"height\":{2},\"fovDeg\":{3},\"liveLightTimeS\":{4},\"meta\":{5}}}",
                f.Sequence, f.Width, f.Height, f.FovDeg.ToString("R", inv), f.LiveLightTimeS.ToString("R", inv), meta);
        }

        // Binary PPM (P6): RGB, top row first.
        static byte[] Ppm(RingFrame f)
        {
            byte[] head = Encoding.ASCII.GetBytes("P6\n" + f.Width + " " + f.Height + "\n255\n");
            byte[] img = new byte[head.Length + f.Width * f.Height * 3];
            Buffer.BlockCopy(head, 0, img, 0, head.Length);
            int o = head.Length;
            for (int y = 0; y < f.Height; y++)
            {
                int row = f.TopRowFirst ? y : f.Height - 1 - y;
                for (int x = 0; x < f.Width; x++)
                {
                    int i = (row * f.Width + x) * FrameRing.BytesPerPixel;
                    img[o++] = f.Pixels[i]; img[o++] = f.Pixels[i + 1]; img[o++] = f.Pixels[i + 2];
                }
            }
            return img;
        }

        // Sets the fields the viewer sent; a sent field's sequence counter moves on.
        static void Control(ref ControlSnapshot s, byte[] posted)
        {
            using (JsonDocument doc = JsonDocument.Parse(posted))
            {
                foreach (JsonProperty f in doc.RootElement.EnumerateObject())
                {
                    JsonElement v = f.Value;
                    switch (f.Name)
                    {
                        case "subscribed": s.Subscribed = v.GetBoolean(); break;
                        case "sizeHeld": s.SizeHeld = v.GetBoolean(); break;
                        case "layers": s.HasLayers = true; s.LayersMask = v.GetUInt32(); break;
                        case "width": s.Width = v.GetUInt32(); break;
                        case "height": s.Height = v.GetUInt32(); break;
                        case "fov": s.Fov = v.GetSingle(); s.FovSeq++; break;
                        case "zoomRate": s.ZoomRate = v.GetSingle(); s.FovSeq++; break;
                        case "panYaw": s.PanYaw = v.GetSingle(); s.PanSeq++; break;
                        case "panPitch": s.PanPitch = v.GetSingle(); s.PanSeq++; break;
                        case "panYawRate": s.PanYawRate = v.GetSingle(); s.PanSeq++; break;
                        case "panPitchRate": s.PanPitchRate = v.GetSingle(); s.PanSeq++; break;
                        case "viewerLevel": s.ViewerLevel = v.GetUInt32(); break;
                        case "trackMode": s.TrackMode = v.GetUInt32(); s.TrackSeq++; break;
                        case "captureFps": s.CaptureFps = v.GetSingle(); break;
                    }
                }
            }
        }

        static void ReadRequest(NetworkStream net, out string method, out string path, out byte[] body)
        {
            var buf = new List<byte>();
            int end = -1;
            while (end < 0)
            {
                int b = net.ReadByte();
                if (b < 0) throw new IOException("request cut short");
                buf.Add((byte)b);
                int n = buf.Count;
                if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n') end = n;
            }
            string[] lines = Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n");
            string[] first = lines[0].Split(' ');
            method = first[0];
            path = first[1].Split('?')[0];
            int length = 0;
            foreach (string line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim(), CultureInfo.InvariantCulture);
            body = new byte[length];
            int got = 0;
            while (got < length)
            {
                int r = net.Read(body, got, length - got);
                if (r <= 0) throw new IOException("body cut short");
                got += r;
            }
        }

        static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);
    }
}
