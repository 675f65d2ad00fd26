using System.Globalization;
using System.Text;

namespace Kerbcast
{
    /// <summary>
    /// The flight ids cameras are served under. The top two bits name the kind (part, kerbal,
    /// command, network), so an id of one kind never equals an id of another; the other 30 bits
    /// are the kind's own. Hashes are FNV-1a over UTF-8, so an id is the same in every session.
    /// </summary>
    internal static class CameraId
    {
        private const uint KindMask = 0xC0000000u;
        private const uint PayloadMask = 0x3FFFFFFFu;
        private const uint PartKind = 0x00000000u;
        private const uint KerbalKind = 0x40000000u;
        private const uint CommandKind = 0x80000000u;
        private const uint NetworkKind = 0xC0000000u;

        /// <summary>A part camera: the part's flight id, mixed with the module's index on the part.</summary>
        public static uint PartCameraWireId(uint partFlightId, int moduleIndex)
            => PartKind | ((partFlightId ^ unchecked((uint)moduleIndex * 0x9E3779B9u)) & PayloadMask);

        /// <summary>A kerbal's own camera, by the kerbal's name, which stays with the kerbal from craft to craft.</summary>
        public static uint KerbalWireId(string kerbalName) => KerbalKind | (Hash(kerbalName) & PayloadMask);

        /// <summary>A command camera, by its key: a site's node name, or a created camera's key.</summary>
        public static uint CommandCameraWireId(string key) => CommandKind | (Hash(key) & PayloadMask);

        /// <summary>
        /// The key of the serial-th created command camera. The '#' keeps it apart from a node name.
        /// </summary>
        public static string CreatedCommandCameraKey(int serial)
            => "#created-" + serial.ToString(CultureInfo.InvariantCulture);

        /// <summary>A saved network camera, by its slot in the save.</summary>
        public static uint NetworkWireId(int slot) => NetworkKind | ((uint)slot & PayloadMask);

        public static bool IsNetworkId(uint flightId) => (flightId & KindMask) == NetworkKind;

        public static bool IsKerbalId(uint flightId) => (flightId & KindMask) == KerbalKind;

        /// <summary>A site's node name as a stable key: its hash in eight hex digits.</summary>
        public static string SiteHashKey(string nodeName) => Hash(nodeName).ToString("x8", CultureInfo.InvariantCulture);

        private static uint Hash(string s)
        {
            uint h = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes(s ?? ""))
                h = unchecked((h ^ b) * 16777619u);
            return h;
        }
    }
}
