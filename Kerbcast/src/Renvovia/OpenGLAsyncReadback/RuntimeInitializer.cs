using System;
using System.Linq;
using UnityEngine;

namespace Renvovia.OpenGLAsyncReadback {
	/// <summary>
	/// Caches each resource's native pointer so the getter runs once per Texture or ComputeBuffer;
	/// an entry stays until its key is destroyed.
	/// </summary>
	internal static class RenderTextureRegistery {
		public static IntPtr GetFor(Texture rt) {
			if (ptrs.ContainsKey(rt)) return ptrs[rt];
			var ptr = rt.GetNativeTexturePtr();
			ptrs.Add(rt, ptr);
			return ptr;
		}
		
		public static IntPtr GetFor(ComputeBuffer rt) {
			if (cbPtrs.ContainsKey(rt)) return cbPtrs[rt];
			var ptr = rt.GetNativeBufferPtr();
			cbPtrs.Add(rt, ptr);
			return ptr;
		}
		
		public static void ClearDeadRefs() {
			// ToArray snapshots the entries so removing inside the loop does not throw; Unity's ==
			// reports destroyed objects as null.
			foreach (var kv in cbPtrs.ToArray()) if (kv.Key == null) cbPtrs.Remove(kv.Key);
			foreach (var kv in ptrs.ToArray()) if (kv.Key == null) ptrs.Remove(kv.Key);
		}

		private static System.Collections.Generic.Dictionary<Texture, IntPtr> ptrs = new System.Collections.Generic.Dictionary<Texture, IntPtr>();
		private static System.Collections.Generic.Dictionary<ComputeBuffer, IntPtr> cbPtrs = new System.Collections.Generic.Dictionary<ComputeBuffer, IntPtr>();
	}
	
	/// <summary>
	/// Creates the plugin updater once the native readback library is loaded, whether that is
	/// before the first scene or later (NativeReadbackLibrary.TryLoad calls it too).
	/// </summary>
	public static class RuntimeInitializer {
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		internal static void Initialize() {
			// The instance check keeps this from creating a second updater.
			if (NativeReadbackLibrary.IsLoaded && AsyncReadbackUpdater.instance == null) {
				var updaterObject = new GameObject("__OpenGL Async Readback Updater__");
				updaterObject.hideFlags = HideFlags.HideAndDontSave;
				UnityEngine.Object.DontDestroyOnLoad(updaterObject);
				var updater = updaterObject.AddComponent<AsyncReadbackUpdater>();
			}
		}
	}

	/// <summary>
	/// Updates pending readback requests and drops cached pointers
	/// of destroyed resources once per frame.
	/// </summary>
	[AddComponentMenu("")]
	public class AsyncReadbackUpdater : MonoBehaviour {
		public static AsyncReadbackUpdater instance;

		private void Awake() {
			instance = this;
		}
		
		private void OnDestroy() {
			// Clear only when this is the registered instance, so a newer one stays hooked up.
			if (instance == this) instance = null;
		}

		private void Update() {
			OpenGLAsyncReadbackRequest.Update();
			RenderTextureRegistery.ClearDeadRefs();
		}
	}
}
