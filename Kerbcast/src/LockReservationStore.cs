using System;
using System.IO;
using Kerbcast.Api;

namespace Kerbcast
{
    // The file side of the lock reservation: the component, its settings.cfg entry, and the one
    // check made when a session starts.
    //
    // The reservation sits in its own node of settings.cfg; other nodes in the file are kept as
    // they are.
    internal static class LockReservationStore
    {
        private const string NodeName = "Reservation";
        private static LockReservation _reservation;
        // One decision a session, not one a scene.
        private static bool _lapseChecked;
        // Logged once, or every failed change repeats it.
        private static bool _saveFailureLogged;

        private static string FilePath => KerbcastSettings.FilePath;

        public static LockReservation Reservation
        {
            get
            {
                // Built and loaded on first access; Changed is attached after Load, so loading
                // does not write the file back.
                if (_reservation != null) return _reservation;
                _reservation = new LockReservation();
                Load(_reservation);
                _reservation.Changed = Saved;
                // The history learns the loaded state before any caller sees the reservation.
                LightHistoryHost.History.SetReservationHeld(_reservation.Held);
                return _reservation;
            }
        }

        // Once per session: lets the reservation lapse when its assembly is no longer loaded.
        public static void CheckLapse()
        {
            if (_lapseChecked) return;
            _lapseChecked = true;
            LockReservation r = Reservation;
            // Read before LapseUnless, which may clear them, so the warning can still name them.
            string owner = r.Owner, assembly = r.Assembly;
            if (r.LapseUnless(AssemblyLoaded))
                UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] reservation for " + owner
                    + " lapsed: assembly '" + assembly + "' is not loaded");
        }

        // Compared against every AssemblyLoader.loadedAssemblies entry: its name, then the loaded
        // assembly's simple name, never `Name.Contains`.
        public static bool AssemblyLoaded(string assembly)
        {
            // An empty assembly name never counts as loaded.
            if (string.IsNullOrEmpty(assembly)) return false;
            string bare = ReservedAssemblies.Bare(assembly);
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                if (loaded == null) continue;
                if (string.Equals(loaded.name, bare, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(loaded.assembly?.GetName().Name, bare, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Writes the file after every change.
        private static void Saved()
        {
            // Changed fires only after the getter has set _reservation, so it is not null here.
            LockReservation r = _reservation;   // set before Changed is subscribed

            // The history follows the reservation even when the write below fails.
            LightHistoryHost.History.SetReservationHeld(r.Held);

            try
            {
                // A settings.cfg that does not parse is kept aside and rewritten from scratch.
                string current = File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
                // An empty or missing file is fine; only text that fails to parse is set aside.
                if (current.Length > 0 && ConfigNode.Parse(current) == null)
                {
                    KeepAside("it does not parse");
                    current = "";
                }

                // Replace only this node rather than `ConfigNode.Save`, which would destroy every other
                // node in the file.
                var text = new System.Text.StringBuilder(
                    SettingsLayer.WithoutNode(current, NodeName).TrimEnd());

                if (r.Held)
                {
                    string node = SettingsLayer.Node(NodeName,
                        new[] {
                            "Kerbcast.API lock reservation: every scene starts locked for this owner while its",
                            "assembly is loaded. Clear it in game (Difficulty Settings, Kerbcast, Release command lock)",
                            "or delete this node with the game closed." },
                        new[] {
                            "owner", r.Owner, "assembly", r.Assembly,
                            "silentText", string.IsNullOrEmpty(r.SilentText) ? null : r.SilentText });
                    // Node returns null when a value cannot be written inside the node; the write
                    // is abandoned and the old file stays.
                    if (node == null)
                    {
                        UnityEngine.Debug.LogError("[Kerbcast][CMDCAM] lock reservation not saved: its owner,"
                            + " assembly or silence text could break out of settings.cfg");
                        return;   // the file on disk stands
                    }
                    // A blank line between the other nodes and ours.
                    if (text.Length > 0) text.Append("\n\n");
                    text.Append(node);
                }
                else if (text.Length > 0) text.Append('\n');   // keep the final line terminator

                WriteAtomically(text.ToString());
                // Reset only after a successful write, so the next failure is logged again.
                _saveFailureLogged = false;   // a later failure is a new one

                UnityEngine.Debug.Log(r.Held
                    ? "[Kerbcast][CMDCAM] lock reserved for " + r.Owner + " while '" + r.Assembly + "' is loaded"
                    : "[Kerbcast][CMDCAM] lock reservation cleared");
            }
            catch (Exception e)
            {
                // Once until a write succeeds again.
                if (!_saveFailureLogged)
                    UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] lock reservation not saved: " + e.Message);
                _saveFailureLogged = true;
            }
        }

        private static void Load(LockReservation r)
        {
            try
            {
                if (!File.Exists(FilePath)) return;

                ConfigNode root = ConfigNode.Parse(File.ReadAllText(FilePath));
                if (root == null)
                {
                    // A file that does not parse reads as no reservation, with a copy kept aside.
                    KeepAside("it does not parse");
                    return;
                }
                ConfigNode node = root.GetNode(NodeName);
                if (node != null)
                    r.Load(node.GetValue("owner"), node.GetValue("assembly"), node.GetValue("silentText"));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[Kerbcast][CMDCAM] lock reservation not read, so there is none: " + e.Message);
            }
        }

        // Copied aside, never deleted: deleting would destroy another mod's settings.
        private static void KeepAside(string why)
        {
            // Failure to copy is ignored; the error is still logged and the file is still read as
            // empty.
            try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); }
            catch (Exception) { }
            UnityEngine.Debug.LogError("[Kerbcast][CMDCAM] " + FilePath + ": " + why
                + "; kept as settings.cfg.bad and read as no reservation");
        }

        // Temporary name in the same directory the target uses, so the two are on the same volume;
        // `File.WriteAllText` is not atomic, so a failure mid-write would leave a truncated file.
        private static void WriteAtomically(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, text);
            // File.Replace swaps in the new file in one step; Move when there is no target to
            // replace.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
    }
}
