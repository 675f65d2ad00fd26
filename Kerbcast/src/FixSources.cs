using System;
using System.Collections.Generic;

namespace Kerbcast
{
    // Where a site reads craft from, chosen once per use.
    internal static class FixSources
    {
        public static IFixSource For(CommandCameraSite site)
        {
            // A null site gives a null key, which is passed on to ForKey as it is.
            return ForKey(site?.NodeName);
        }

        public static IFixSource ForKey(string siteKey)
        {
            // Without a world model, or while it is live, craft are read from the game itself;
            // otherwise from the model's provider for this site.
            var store = KerbcastCore.Instance?.CommandAuthority.WorldModel;
            // There is no store when the core has no instance or no world model. The mode is read
            // once here, so the returned source keeps following this choice even if the mode later
            // changes.
            if (store == null || store.Capture(UnityEngine.Time.frameCount, Planetarium.GetUniversalTime()).Mode == WorldModelMode.Truth)
                return TruthFixSource.Scope;
            // Each site key gets its own provider view of the model.
            return ProviderFixSource.ForKey(store, siteKey);
        }
    }

    // Reads from the game while the world model is live and from the model otherwise. The
    // choice is re-read on every call, so it follows the model as its mode changes.
    internal sealed class FeedFixSource : IFixSource
    {
        private readonly IFixSource _truth;
        private readonly IFixSource _model;
        private readonly WorldModelStore _store;

        public FeedFixSource(IFixSource truth, IFixSource model, WorldModelStore store)
        {
            _truth = truth;
            _model = model;
            _store = store;
        }

        private IFixSource Now
        {
            get
            {
                // The authority is captured again on every member access. Consecutive reads each
                // follow the mode at their own moment, not one choice fixed for the whole
                // sequence.
                var authority = _store.Capture(UnityEngine.Time.frameCount, Planetarium.GetUniversalTime());
                var live = authority.Mode == WorldModelMode.Truth;
                return live ? _truth : _model;
            }
        }

        public bool KnowsWhatIsDrawn { get { return Now.KnowsWhatIsDrawn; } }
        public bool ListsUnplacedByCareerRules { get { return Now.ListsUnplacedByCareerRules; } }
        public bool IdentityIsKsp { get { return Now.IdentityIsKsp; } }
        public uint SubjectPersistentId { get { return Now.SubjectPersistentId; } }
        public string SubjectName { get { return Now.SubjectName; } }
        public CraftFix Subject(double ut) { return Now.Subject(ut); }
        public CraftFix SubjectAlong(double ut) { return Now.SubjectAlong(ut); }
        public double SubjectKeptFromUt { get { return Now.SubjectKeptFromUt; } }
        public double SubjectPathFromUt { get { return Now.SubjectPathFromUt; } }
        /// <summary>
        /// The frame mapping is passed through untouched to whichever source is current.
        /// </summary>
        public double SubjectKeptSpeedBound(double fromUt, double toUt, Func<double, int, double> toFrame) { return Now.SubjectKeptSpeedBound(fromUt, toUt, toFrame); }
        public bool SubjectMotion(double ut, out BodyMotion motion, out double validFromUt, out double validUntilUt) { return Now.SubjectMotion(ut, out motion, out validFromUt, out validUntilUt); }
        public double SubjectRadiusM { get { return Now.SubjectRadiusM; } }
        public bool SubjectShape(out DVec3 centreOffset, out double radiusM) { return Now.SubjectShape(out centreOffset, out radiusM); }
        public bool Knows(uint persistentId) { return Now.Knows(persistentId); }
        public CraftFix Find(uint persistentId, double ut) { return Now.Find(persistentId, ut); }
        public void List(double ut, uint exceptPersistentId, bool place, List<CraftFix> into) { Now.List(ut, exceptPersistentId, place, into); }
    }
}
