namespace Kerbcast.Api
{
    /// <summary>
    /// KSP's assembly-versioning attribute, declared here so the assembly can
    /// name itself and its version to KSP's loader.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    internal sealed class KSPAssembly : System.Attribute
    {
        /// <summary>
        /// The constructor stores nothing; the loader reads the arguments from the attribute's
        /// metadata, so an empty body is enough.
        /// </summary>
        public KSPAssembly(string name, int major, int minor) { }
    }
}
