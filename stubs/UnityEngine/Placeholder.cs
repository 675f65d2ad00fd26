namespace UnityEngine { internal class _Placeholder {} }
