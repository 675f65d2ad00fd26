using System;
using System.Collections.Generic;
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>
    /// Orders recorded for one flight's feed.
    /// </summary>
    internal sealed class CommandFeedOrders
    {
        public string Blank;
        // The optics knobs set for this feed; Unset leaves the lens's own.
        public OpticsKnobs Optics = OpticsKnobs.Unset;
    }

    internal sealed class CommandAuthority
    {
        /// <summary>
        /// Seconds of real time, not game time, that the lock may go without a heartbeat before
        /// TimedOut reports true.
        /// </summary>
        public const float TimeoutSeconds = 5f;

        public CommandLock Lock { get; }
        public string      Owner => Lock.Owner;
        public bool        Registered => Lock.Held;
        public string      SilentText => Lock.SilentText;
        public WorldModelStore WorldModel { get; }

        // Orders per flight id.
        readonly Dictionary<uint, CommandFeedOrders> _feeds = new Dictionary<uint, CommandFeedOrders>();

        public SiteBindings Sites { get; } = new SiteBindings();

        // Whether the subject's anchor is shown.
        public bool SubjectAnchorVisible { get; set; } = true;

        // Per-flight anchor policies; a flight without an entry uses _defaultAnchorPolicy, which
        // backs the compatibility setter. Cleared by Reset.
        readonly Dictionary<uint, AnchorPolicy> _anchorPolicies = new Dictionary<uint, AnchorPolicy>();
        AnchorPolicy _defaultAnchorPolicy;

        public CommandAuthority()
        {
            // Sites.Replace is handed to the world model so that its updates swap the site
            // bindings this authority exposes.
            WorldModel = new WorldModelStore(UnityEngine.Debug.Log, Sites.Replace)
            {
                // The world model runs only while the API host instance exists.
                Running = () => KerbcastApi.Instance != null,
            };
            if (KerbcastSettings.EnableTelemetry) WorldModel.FillMeter = Telemetry.WorldModelFill;
            Lock = new CommandLock(WorldModel, UnityEngine.Debug.Log);
        }

        public bool TimedOut(float realNow) => Lock.TimedOut(realNow);

        public void Reset()
        {
            // The light speed is cleared from the shared history only when the lock had set one,
            // so a reset without it leaves another setting alone.
            if (Lock.LightSpeed.HasValue)
                LightHistoryHost.History.SetLightSpeed(null);
            // The lock is cleared before the sites and orders so nothing still registered reads
            // bindings that are being emptied.
            Lock.Clear();
            Sites.Clear();
            _feeds.Clear();
            SubjectAnchorVisible = true;
            // A save or flight exit ends the session's anchor policy too; the default returns to
            // Observed-only.
            _defaultAnchorPolicy = AnchorPolicy.ObservedOnly;
            _anchorPolicies.Clear();
        }

        public AnchorPolicy BrowserAnchorPolicy(uint flightId)
        {
            // With no registered owner, the browser gets the full anchor policy whatever was set
            // per flight.
            if (!Registered)
                return AnchorPolicy.Full;
            return _anchorPolicies.TryGetValue(flightId, out var p) ? p : _defaultAnchorPolicy;
        }

        // Compatibility default: sets the fallback for feeds that have no per-flight entry.
        // Clears the per-flight map.
        public void SetAnchorPolicy(AnchorPolicy policy)
        {
            // Setting the default drops every per-flight entry, so a later per-flight call is
            // needed to differ from it again.
            _defaultAnchorPolicy = policy;
            _anchorPolicies.Clear();
        }

        public void SetAnchorPolicy(uint flightId, AnchorPolicy policy)
            => _anchorPolicies[flightId] = policy;

        public void Heartbeat(float realNow) => Lock.Heartbeat(realNow);

        public CommandFeedOrders Orders(uint flightId)
            => _feeds.TryGetValue(flightId, out var o) ? o : null;

        public void SetOptics(uint flightId, OpticsKnobs knobs) => OrdersFor(flightId).Optics = knobs;

        // Unset for a flight with no knobs set.
        public OpticsKnobs OpticsFor(uint flightId) => Orders(flightId)?.Optics ?? OpticsKnobs.Unset;

        // Every feed back to its lens's own optics; the other orders stay.
        public void ClearOptics()
        {
            foreach (var o in _feeds.Values) o.Optics = OpticsKnobs.Unset;
        }

        /// <summary>
        /// Unlike Orders, which returns null for an unknown flight, this creates and keeps an empty
        /// entry on first use.
        /// </summary>
        public CommandFeedOrders OrdersFor(uint flightId)
        {
            if (!_feeds.TryGetValue(flightId, out var o))
            {
                o = new CommandFeedOrders();
                _feeds[flightId] = o;
            }
            return o;
        }
    }
}
