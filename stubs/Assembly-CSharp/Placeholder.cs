internal class _Placeholder {}
