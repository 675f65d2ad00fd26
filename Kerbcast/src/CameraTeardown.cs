using System;
using System.IO;

namespace Kerbcast
{
    /// Teardown for what Kerbcast wrote, kept away from Unity so it is testable alone:
    /// what a destroyed camera's fate was, and which stale per-camera files are swept.
    public sealed class CameraTeardown
    {
        static readonly string[] PerCameraSuffixes = { ".ring", ".info.json", ".control.bin" };

        /// <summary>
        /// Only ever set, never cleared, so it holds for the rest of this instance.
        /// </summary>
        bool _sceneUnloading;

        /// Marks the scene as unloading.
        public void OnSceneLoadRequested()
        {
            _sceneUnloading = true;
        }

        public bool SceneUnloading => _sceneUnloading;

        /// Whether a tombstone is written: only when the camera goes away while the scene
        /// is not unloading.
        public bool WriteTombstone => !_sceneUnloading;

        /// What the destroyed camera's fate was: Destroyed when a tombstone is written,
        /// Normal when the scene is unloading.
        public CameraDisposal LostCameraDisposal =>
            WriteTombstone ? CameraDisposal.Destroyed : CameraDisposal.Normal;

        /// Whether a file names per-camera state: one of the per-camera suffixes on a
        /// flight id. Matching the whole suffix set rather than "any .ring" keeps a file
        /// that merely ends in .ring from being swept.
        public static bool IsPerCameraFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) {
                return false;
            }
            // The first matching suffix decides; no two suffixes here end alike, so order does not
            // matter.
            foreach (var suffix in PerCameraSuffixes) {
                if (fileName.EndsWith(suffix, StringComparison.Ordinal)) {
                    var stem = fileName.Substring(0, fileName.Length - suffix.Length);
                    return IsFlightId(stem);
                }
            }
            return false;
        }

        /// A flight id is the decimal a uint printed: decimal digits only, and in range.
        static bool IsFlightId(string stem)
        {
            if (stem.Length == 0) {
                return false;
            }
            // Digits are checked first because uint.TryParse alone would also take a sign or
            // surrounding spaces.
            foreach (var c in stem) {
                if (c < '0' || c > '9') {
                    return false;
                }
            }
            // Rejects values past uint.MaxValue: "12.ring" is swept, "4294967296.ring" and
            // "x.ring" are not.
            return uint.TryParse(stem, out var id);
        }

        /// Deletes the per-camera files in dir and returns how many went; those that could
        /// not be deleted are counted in skipped.
        public static int SweepStaleCameraFiles(string dir, out int skipped)
        {
            skipped = 0;
            // A missing directory sweeps nothing and skips nothing.
            if (!Directory.Exists(dir)) {
                return 0;
            }
            int swept = 0;
            foreach (var file in Directory.GetFiles(dir)) {
                if (!IsPerCameraFile(Path.GetFileName(file))) {
                    continue;
                }
                try {
                    File.Delete(file);
                    swept++;
                } catch (IOException) {
                    skipped++;
                } catch (UnauthorizedAccessException) {
                    skipped++;
                }
            }
            return swept;
        }
    }
}
