using System;
using System.IO;
using Renvovia.OpenGLAsyncReadback;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Kerbcast {
    /// <summary>
    /// The one gate for camera frame readback: Unity's asynchronous GPU readback where the
    /// platform supports it, otherwise the native OpenGL readback library on Linux. It never
    /// falls back silently. When neither route works, Kerbcast is disabled for the session
    /// and one error names the problem.
    /// </summary>
    internal static class ReadbackGate {
        private static bool? ready;

        /// <summary>
        /// Set once the native library reports a working OpenGL context. After that, later
        /// checks skip it.
        /// </summary>
        private static bool glConfirmed;

        /// <summary>
        /// Where the native readback library is installed.
        /// </summary>
        internal static string NativeLibraryPath
            => Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData", "Kerbcast", "Plugins", "linux-x64", "libAsyncGPUReadbackPlugin.so");

        internal static bool EnsureReady() {
            if (ready == null) {
                // Checked once per session; the result, success or failure, is kept for every
                // later call.
                try { ready = Check(); }
                catch (Exception e) {
                    Debug.LogError("[Kerbcast] cannot start: the camera readback check failed ("
                        + e.GetType().Name + ": " + e.Message
                        + "). Kerbcast is disabled for this session: no sidecar, no cameras.");
                    ready = false;
                }
            }
            return ready.Value;
        }

        /// <summary>
        /// True when the loaded native library reports that OpenGL is unusable (-1), or
        /// when reading its state throws. Either case disables Kerbcast and logs an error.
        /// A library that is not loaded, a state already confirmed, or a state not yet
        /// known (0) all return false.
        /// </summary>
        internal static bool GlUnusable() {
            // Once OpenGL is confirmed the native state is never read again.
            if (glConfirmed || !NativeReadbackLibrary.IsLoaded)
                return false;
            // A throw while reading the state is treated as a refusal.
            int state;
            try { state = NativeReadbackLibrary.GlState(); }
            catch (Exception e) {
                Debug.LogError("[Kerbcast] stopping: the native readback library could"
                    + " not report its GL state (" + e.GetType().Name + ": " + e.Message
                    + "). Kerbcast is disabled for this session: no sidecar, no cameras.");
                ready = false;
                return true;
            }
            // 1 confirms; 0 falls through as not yet known and is asked again next call.
            if (state == 1) { glConfirmed = true; return false; }
            if (state == -1) {
                Debug.LogError("[Kerbcast] stopping: the native readback library loaded from "
                    + NativeReadbackLibrary.LoadedPath
                    + " could not initialise OpenGL, so no camera frame can be captured."
                    + " Kerbcast is disabled for this session: no sidecar, no cameras.");
                // Overrides an earlier successful check, so EnsureReady reports false for the rest
                // of the session.
                ready = false;
                return true;
            }
            return false;
        }

        private static bool Check() {
            var d = SystemInfo.graphicsDeviceType;
            // Unity's own readback is preferred whenever the platform offers it, even on Linux
            // OpenGL.
            if (SystemInfo.supportsAsyncGPUReadback) {
                Debug.Log($"[Kerbcast] readback: using Unity AsyncGPUReadback ({d})");
                return true;
            }
            if (d == GraphicsDeviceType.OpenGLCore && Application.platform == RuntimePlatform.LinuxPlayer) {
                var p = NativeLibraryPath;
                if (NativeReadbackLibrary.TryLoad(p, out var why)) {
                    Debug.Log("[Kerbcast] readback: loaded native OpenGL readback library from " + p);
                    return true;
                }
                Debug.LogError("[Kerbcast] cannot start: camera capture on OpenGL needs " + p
                    + ", which could not be loaded (" + why
                    + "). Reinstall Kerbcast so that file is present. Kerbcast is disabled for this session: no sidecar, no cameras.");
                return false;
            }
            Debug.LogError($"[Kerbcast] cannot start: {d} on {Application.platform} has no asynchronous GPU readback, and"
                + " Kerbcast's native readback library only covers Linux OpenGL. Kerbcast is disabled for this session: no sidecar, no cameras.");
            return false;
        }
    }
}
