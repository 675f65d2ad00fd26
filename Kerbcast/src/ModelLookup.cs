using System;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>One craft as the world model reads it: a fix read from a record, or an Unknown stand-in when the model has no record for it.</summary>
    internal struct ModelFix
    {
        public CraftFixState State; public uint   PersistentId; public string Name, Kind;
        public double        RadiusM;
        public string        RefusalCode, RefusalText;
        public ModelRecord   Record;            // the record the fix was read from; carries the arrays the validity methods take
        public int           Scope;
    }

    /// <summary>
    /// The single definition of "how the world model reads a craft", used by every <see cref="ISubjectSource"/> over it. Each entry point resolves the scope once (<see cref="ScopeFor"/>), then per craft asks the view for it (<see cref="Find"/>) — no membership map, no per-call snapshot storage, no allocation.
    /// </summary>
    internal static class ModelLookup
    {
        /// <summary>The site's scope, or -1; <paramref name="bound"/> says whether the snapshot names the site at all.</summary>
        public static int ScopeFor(in WorldModelView view, string siteKey, out bool bound)
        {
            // Starts false so every early return reports the site as not named by the snapshot.
            bound = false;
            if (view.Snapshot == null) return -1;
            var id = view.Snapshot.ScopeForSite(siteKey);
            bound = id != null;
            // A named site still yields whatever ScopeOf returns for its id; only an unnamed site
            // or a missing snapshot is forced to -1.
            return bound ? view.Snapshot.ScopeOf(id) : -1;
        }

        /// <summary>The model's answer for a craft, or an Unknown stand-in (so nobody invents one) when it has not vouched for it in this scope.</summary>
        public static ModelFix Find(in WorldModelView view, int scope, uint persistentId, double ut, Func<int, bool> bodyKnown)
        {
            if (persistentId != 0 && scope >= 0 && view.Snapshot != null
                && view.Snapshot.TryFind(scope, view.Snapshot.Resolve(persistentId), out var r))
                return Of(view, scope, r, ut, bodyKnown);

            return new ModelFix { State = CraftFixState.Unknown, PersistentId = persistentId,
                                  Name = "", Kind = "", RadiusM = double.NaN, Scope = -1 };
        }

        /// <summary>A record as the fix reads it at <paramref name="ut"/>; a stale view refuses every record. Pass ut = NaN when the caller has no UT.</summary>
        public static ModelFix Of(in WorldModelView view, int scope, ModelRecord r, double ut, Func<int, bool> bodyKnown)
        {
            var f = new ModelFix { PersistentId = r.PersistentId, Name = r.Name ?? "", Kind = r.Kind ?? "",
                                   RadiusM = r.RadiusM, RefusalText = r.RefusalText, Record = r, Scope = scope };

            // A stale snapshot refuses every craft, overriding the per-record state below.
            if (view.Mode == WorldModelMode.Stale)
            {
                // The record's own refusal text is cleared so it cannot describe a refusal that is
                // really staleness.
                f.State = CraftFixState.Refused; f.RefusalCode = "stale"; f.RefusalText = null;
                return f;
            }
            // NaN means the caller has no UT and reads the answer the model vouched for.
            f.State = double.IsNaN(ut) && r.State == CraftFixState.Positioned
                        ? CraftFixState.Positioned : ModelRules.StateAt(r, ut, bodyKnown, out f.RefusalCode);
            // Only a refusal keeps a code; Positioned, Listed or Unknown clear anything StateAt
            // wrote.
            if (f.State != CraftFixState.Refused) f.RefusalCode = null;
            return f;
        }
    }
}
