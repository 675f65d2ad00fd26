using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renvovia.OpenGLAsyncReadback {
	/// <summary>
	/// One asynchronous readback of a texture, through the engine's own readback where the
	/// platform has it, otherwise through the native OpenGL library (the same order
	/// ReadbackGate checks them in).
	/// </summary>
	public struct UniversalAsyncGPUReadbackRequest {
		private bool _native;
		private AsyncGPUReadbackRequest _engine;
		private OpenGLAsyncReadbackRequest _gl;

		public static UniversalAsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0) {
			if (SystemInfo.supportsAsyncGPUReadback)
				return new UniversalAsyncGPUReadbackRequest { _engine = AsyncGPUReadback.Request(src, mipIndex) };
			return new UniversalAsyncGPUReadbackRequest {
				_native = true,
				_gl = OpenGLAsyncReadbackRequest.CreateTextureRequest(RenderTextureRegistery.GetFor(src).ToInt32(), mipIndex)
			};
		}

		public bool done => _native ? _gl.done : _engine.done;

		public bool hasError => _native ? _gl.hasError : _engine.hasError;

		/// <summary>
		/// The data once done. On the native path the array views the library's buffer, valid
		/// until the library's next update; copy it out at once.
		/// </summary>
		public NativeArray<T> GetData<T>() where T : struct {
			return _native ? _gl.GetRawData<T>() : _engine.GetData<T>();
		}
	}
}
