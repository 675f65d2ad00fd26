using System;

namespace Kerbcast.Api
{
    /// <summary>
    /// What a reservation may never name as its owner's assembly: the runtime,
    /// the game, and Kerbcast's own assemblies are always loaded, so a
    /// reservation naming one of them could never lapse.
    /// </summary>
    internal static class ReservedAssemblies
    {
        /// <summary>Named exactly, after a trailing <c>.dll</c> is dropped.</summary>
        private static readonly string[] Exact =
        {
            "Kerbcast", "Kerbcast.API", "KerbcastAPI", "Kerbcast.Kos",
            "Assembly-CSharp", "Assembly-CSharp-firstpass",
            "Assembly-UnityScript", "Assembly-UnityScript-firstpass",
            "mscorlib", "netstandard", "0Harmony",
            "KSPAssets", "KSPTrackIR", "TDx.TDxInput", "Ionic.Zip", "Mono.Cecil",
            "System", "UnityEngine"
        };

        /// <summary>Name prefixes that are always reserved.</summary>
        private static readonly string[] Prefixes =
        {
            "UnityEngine.", "Unity.", "System.", "Mono.", "Microsoft."
        };

        /// <summary>The name with any <c>.dll</c> dropped, however it was written.</summary>
        public static string Bare(string assembly)
        {
            // Ignores case, so "Foo.DLL" becomes "Foo"; null passes through.
            if (assembly != null &&
                assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                // Drops the four characters of ".dll".
                return assembly.Substring(0, assembly.Length - 4);
            }
            return assembly;
        }

        /// <summary>Whether a reservation may never name this assembly.</summary>
        public static bool IsReserved(string assembly)
        {
            string bare = Bare(assembly);
            // An empty or null name is never reserved here; Check refuses it separately.
            if (string.IsNullOrEmpty(bare)) {
                return false;
            }
            foreach (string name in Exact) {
                // Ordinal and case-insensitive, so "unityengine.dll" matches "UnityEngine".
                if (string.Equals(bare, name, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            foreach (string prefix in Prefixes) {
                // A prefix keeps its dot, so "SystemX" is not reserved while "System.Core" is.
                if (bare.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a value is safe to carry inside braced blocks: no line
        /// break, no brace, no <c>//</c>, and no surrounding whitespace.
        /// </summary>
        public static bool SafeValue(string value)
        {
            // Null counts as safe; whether a value is required is checked by each caller.
            if (value == null) {
                return true;
            }
            return value.IndexOfAny(new[] { '\n', '\r', '{', '}' }) < 0 &&
                value.IndexOf("//", StringComparison.Ordinal) < 0 &&
                value.Trim() == value;
        }

        /// <summary>Throws unless the value is safe to carry inside braced blocks.</summary>
        public static void CheckText(string value, string parameter)
        {
            if (!SafeValue(value)) {
                throw new ArgumentException(
                    "must not contain a line break, '{', '}' or '//', or start or end with whitespace",
                    parameter);
            }
        }

        /// <summary>
        /// The refusals a reservation shares: a missing or unsafe owner, a
        /// missing or reserved owner assembly, and a reservation still held by
        /// another owner.
        /// </summary>
        public static void Check(string owner, string ownerAssembly, string heldBy)
        {
            if (string.IsNullOrEmpty(owner)) {
                throw new ArgumentException("an owner is required", "owner");
            }
            // Text is checked before the empty test for ownerAssembly, so an unsafe value reports
            // the text rule first.
            CheckText(owner, "owner");
            CheckText(ownerAssembly, "ownerAssembly");
            if (string.IsNullOrEmpty(ownerAssembly)) {
                throw new ArgumentException(
                    "the owner's assembly is required, so the reservation lapses when it is gone",
                    "ownerAssembly");
            }
            if (IsReserved(ownerAssembly)) {
                throw new ArgumentException(
                    "'" + ownerAssembly + "' is always loaded, so a reservation naming it could never lapse",
                    "ownerAssembly");
            }
            // Ordinal and case-sensitive: "Mod" cannot clear a reservation held by "mod".
            if (heldBy != null && !string.Equals(heldBy, owner, StringComparison.Ordinal)) {
                throw new InvalidOperationException(
                    heldBy + " holds the reservation; only it can clear it");
            }
        }
    }
}
