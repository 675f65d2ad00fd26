/*
 * Loads a native shared library by path with dlopen, binds a fixed set of its exports to static
 * delegate fields, and then starts the per-frame updater. Once TryLoad succeeds, later calls
 * return true at once. If any export fails to bind, every delegate field is nulled so callers
 * never see a partial set. All symbol lookups and error text go through Dl, which settles on
 * libdl.so.2 or libc.so.6 during Open and keeps that choice for Sym and LastError, so Open must
 * run first.
 */
using System;
using System.Runtime.InteropServices;

namespace Renvovia.OpenGLAsyncReadback {
	/// <summary>
	/// Native functions getter / native library loader for
	/// Kerbcast's native async readback plugin binding.
	/// </summary>
	internal static class NativeReadbackLibrary {
		public const string FileName = "libAsyncGPUReadbackPlugin.so";
		public static bool IsLoaded { get; private set; }
		public static string LoadedPath { get; private set; }
		
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int RequestTextureMainThreadFn(int texture, int miplevel);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int RequestComputeBufferMainThreadFn(int bufferId, int bufferSize);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate IntPtr GetFunctionPtrFn();  // kickstart / update-render share this shape
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void UpdateMainThreadFn();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void GetDataFn(int eventId, ref IntPtr buffer, ref UIntPtr length);
		/// <summary>
		/// The native return is marshalled as a single byte, not the default four-byte Win32 BOOL.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal delegate bool TaskQueryFn(int eventId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate int GlStateFn();

		/// <summary>
		/// RTLD_NOW makes dlopen resolve every undefined symbol at once, so a missing dependency
		/// fails here and not at the first call.
		/// </summary>
		private const int RTLD_NOW = 0x2;
		internal static RequestTextureMainThreadFn RequestTextureMainThread;
		internal static RequestComputeBufferMainThreadFn RequestComputeBufferMainThread;
		internal static GetFunctionPtrFn GetKickstartFunctionPtr;
		internal static GetFunctionPtrFn GetUpdateRenderThreadFunctionPtr;
		internal static UpdateMainThreadFn UpdateMainThread;
		internal static GetDataFn GetData;
		internal static TaskQueryFn TaskError, TaskExists, TaskDone;
		internal static GlStateFn GlState;

		/// <summary>
		/// Load the native libary located at <paramref name="path"/>,
		/// which should be the absolute path for libAsyncGPUReadbackPlugin.so.
		/// </summary>
		public static bool TryLoad(string path, out string error) {
			error = null;
			// Never load a second copy.
			if (IsLoaded) return true;
			if (!System.IO.File.Exists(path)) { error = "file not found"; return false; }

			IntPtr handle;
			// If neither libdl nor libc can be called, the exception is turned into an error
			// string instead of escaping.
			try { handle = Dl.Open(path, RTLD_NOW); }
			catch (Exception e) { error = "cannot call dlopen: " + e.GetType().Name + ": " + e.Message; return false; }
			// A zero handle means dlopen failed, and dlerror then holds the reason.
			if (handle == IntPtr.Zero) { error = "dlopen failed: " + Dl.LastError(); return false; }

			try {
				RequestTextureMainThread = Bind<RequestTextureMainThreadFn>(handle, "RequestTextureMainThread");
				RequestComputeBufferMainThread = Bind<RequestComputeBufferMainThreadFn>(handle, "RequestComputeBufferMainThread");
				GetKickstartFunctionPtr = Bind<GetFunctionPtrFn>(handle, "GetKickstartFunctionPtr");
				GetUpdateRenderThreadFunctionPtr = Bind<GetFunctionPtrFn>(handle, "GetUpdateRenderThreadFunctionPtr");
				UpdateMainThread = Bind<UpdateMainThreadFn>(handle, "UpdateMainThread");
				GetData = Bind<GetDataFn>(handle, "GetData");
				TaskError = Bind<TaskQueryFn>(handle, "TaskError");
				TaskExists = Bind<TaskQueryFn>(handle, "TaskExists");
				TaskDone = Bind<TaskQueryFn>(handle, "TaskDone");
				GlState = Bind<GlStateFn>(handle, "KerbcastGlState");
			} catch (Exception e) {
				// Nulls the delegates bound before the failing one.
				Unbind();
				// Bind's own exception already names the missing export and the dlerror text, so
				// its message is used as is.
				error = e is EntryPointNotFoundException ? e.Message : "cannot bind: " + e.GetType().Name + ": " + e.Message;
				return false;
			}
			LoadedPath = path;
			// This must be set before Initialize runs, because Initialize creates the updater only
			// when IsLoaded is true.
			IsLoaded = true;
			// The updater drives the native requests every frame.
			RuntimeInitializer.Initialize();
			return true;
		}

		private static void Unbind() {
			RequestTextureMainThread = null;
			RequestComputeBufferMainThread = null;
			GetKickstartFunctionPtr = null;
			GetUpdateRenderThreadFunctionPtr = null;
			UpdateMainThread = null;
			GetData = null;
			TaskError = null;
			TaskExists = null;
			TaskDone = null;
			GlState = null;
		}

		/// <summary>
		/// Turns an exported symbol address into a delegate of type T, throwing
		/// EntryPointNotFoundException on a zero address. The cast goes through object because T is
		/// constrained only to class.
		/// </summary>
		private static T Bind<T>(IntPtr handle, string name) where T : class {
			var sym = Dl.Sym(handle, name);
			if (sym == IntPtr.Zero)
				throw new EntryPointNotFoundException("missing export " + name + ": " + Dl.LastError());
			return (T)(object)Marshal.GetDelegateForFunctionPointer(sym, typeof(T));
		}

		// Uses libdl.so.2 and falls back to libc.so.6 where libdl cannot be called.
		private static class Dl {
			/// <summary>
			/// Set once libdl cannot be called and never cleared, so every later call goes through
			/// libc.
			/// </summary>
			private static bool _useLibc;

			public static IntPtr Open(string path, int flags) {
				if (!_useLibc) {
					try {
						// Reading dlerror first clears any pending error, so LastError reports
						// only this call's failure.
						LibDl.dlerror();
						return LibDl.dlopen(path, flags);
					} catch (DllNotFoundException) {
						// A missing library or a missing entry point both switch to libc, and the
						// libc dlopen below then runs.
						_useLibc = true;
					} catch (EntryPointNotFoundException) {
						_useLibc = true;
					}
				}
				LibC.dlerror();
				return LibC.dlopen(path, flags);
			}

			public static IntPtr Sym(IntPtr handle, string name) {
				return _useLibc ? LibC.dlsym(handle, name) : LibDl.dlsym(handle, name);
			}

			public static string LastError() {
				var e = _useLibc ? LibC.dlerror() : LibDl.dlerror();
				// dlerror returns a null pointer when no error is pending.
				return e == IntPtr.Zero ? "(no dlerror)" : Marshal.PtrToStringAnsi(e);
			}
		}

		private static class LibDl {
			[DllImport("libdl.so.2", SetLastError = false)] public static extern IntPtr dlopen(
				[MarshalAs(UnmanagedType.LPStr)] string file, int mode);
			[DllImport("libdl.so.2", SetLastError = false)] public static extern IntPtr dlsym(IntPtr handle, string name);
			[DllImport("libdl.so.2", SetLastError = false)] public static extern IntPtr dlerror();
		}

		private static class LibC {
			[DllImport("libc.so.6", SetLastError = false)] public static extern IntPtr dlopen(
				[MarshalAs(UnmanagedType.LPStr)] string file, int mode);
			[DllImport("libc.so.6", SetLastError = false)] public static extern IntPtr dlsym(IntPtr handle, string name);
			[DllImport("libc.so.6", SetLastError = false)] public static extern IntPtr dlerror();
		}
	}
}
