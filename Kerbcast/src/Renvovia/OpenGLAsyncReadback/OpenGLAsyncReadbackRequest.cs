using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Renvovia.OpenGLAsyncReadback {
	/// <summary>
	/// A readback through the native OpenGL library: the request is made on the main thread and
	/// started on the render thread by a plugin event; the library's task is asked whether it is
	/// done. <see cref="Update"/> runs once a frame (AsyncReadbackUpdater).
	/// </summary>
	public struct OpenGLAsyncReadbackRequest {
		private int _task;

		/// <summary>Asks for a texture's mip level by its OpenGL name.</summary>
		public static OpenGLAsyncReadbackRequest CreateTextureRequest(int textureName, int mipLevel) {
			var request = new OpenGLAsyncReadbackRequest { _task = NativeReadbackLibrary.RequestTextureMainThread(textureName, mipLevel) };
			GL.IssuePluginEvent(NativeReadbackLibrary.GetKickstartFunctionPtr(), request._task);
			return request;
		}

		public bool done => NativeReadbackLibrary.TaskDone(_task);

		public bool hasError => NativeReadbackLibrary.TaskError(_task);

		/// <summary>The read bytes as an array of T, over the library's own buffer.</summary>
		public unsafe NativeArray<T> GetRawData<T>() where T : struct {
			IntPtr buffer = IntPtr.Zero;
			UIntPtr length = UIntPtr.Zero;
			NativeReadbackLibrary.GetData(_task, ref buffer, ref length);
			int count = (int)((ulong)length / (ulong)UnsafeUtility.SizeOf<T>());
			return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(buffer.ToPointer(), count, Allocator.None);
		}

		/// <summary>Moves every task on: the main-thread step, then the render-thread step.</summary>
		public static void Update() {
			NativeReadbackLibrary.UpdateMainThread();
			GL.IssuePluginEvent(NativeReadbackLibrary.GetUpdateRenderThreadFunctionPtr(), 0);
		}
	}
}
