namespace HullcamVDS { internal class _Placeholder {} }
