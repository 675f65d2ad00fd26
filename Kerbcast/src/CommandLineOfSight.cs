using System.Collections.Generic;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>Line-of-sight answers from a network vantage to a target past every body,
    /// with the resolved site and occlusion state cached per vantage.</summary>
    internal sealed class CommandLineOfSight
    {
        /// <summary>A long-lived game sees many distinct vantages; the cache is wiped
        /// when it reaches this count.</summary>
        private const int MaxVantages = 64;

        /// <summary>A failed resolution retries after this many realtime seconds rather than
        /// on every call.</summary>
        private const float RetrySeconds = 1f;

        /// <summary>Arcseconds per radian.</summary>
        private const double ArcsecPerRadian = 206264.80624709636;

        /// <summary>Cached resolution per vantage.</summary>
        private sealed class Entry
        {
            /// <summary>Null until the vantage resolves in this scene.</summary>
            public CommandCameraSite Site;
            /// <summary>Occlusion state; null while Site is null.</summary>
            public CommandCameraOcclusion Occlusion;
            /// <summary>Negative-resolve retry clock (realtime); see RetrySeconds.</summary>
            public float RetryAt;
        }

        private readonly Dictionary<CommandVantageKey, Entry> _entries = new Dictionary<CommandVantageKey, Entry>();

        private object _scene;

        /// <summary>Clears the cache whenever the KerbcastCore instance changes (scene turnover).</summary>
        private void Sync()
        {
            KerbcastCore scene = KerbcastCore.Instance;
            // A different KerbcastCore instance means a new scene, so cached sites and occlusion
            // state from the old one are dropped.
            if (object.ReferenceEquals(scene, _scene)) return;
            _entries.Clear();
            _scene = scene;
        }

        /// <summary>The answer from the vantage to a body-relative target position at ut;
        /// Unknown when it cannot be decided.</summary>
        public LineOfSightAnswer Check(Kerbcast.Api.NetworkVantage vantage, double ut,
            int bodyIndex, DVec3 position, double radiusM)
        {
            Sync();
            // A non-finite time or position gives Unknown before any lookup.
            if (vantage == null || !Finite(ut)
                || !Finite(position.X) || !Finite(position.Y) || !Finite(position.Z))
                return LineOfSightMath.Unknown;
            KinematicsWorld world = KinematicsWorld.Now();
            CelestialBody body = world.Body(bodyIndex);
            // Without a body there is nothing to check against.
            if (body == null) return LineOfSightMath.Unknown;
            Entry entry = EntryFor(vantage);
            CommandCameraSite site = entry != null ? entry.Site : null;
            // An unresolved site or a flight basis whose vessel is gone.
            if (site == null || site.VantageGone)
                return LineOfSightMath.Unknown;
            bool powerOff = !site.StationEnabled(GameStationRules.Now());
            double now = Planetarium.GetUniversalTime();
            // The basis's motion: moving station for a flight vantage, the site body otherwise.
            BodyMotion motion;
            if (!site.TryStationMotion(now, out motion) || motion.Body == null)
                return LineOfSightMath.Unknown;
            // Seconds from now to ut; a non-orbiting station is carried by the body's spin over
            // this interval.
            double dt = ut - now;
            CelestialBody standsOn = motion.Body;
            DVec3 centre = ToD(standsOn.getTruePositionAtUT(ut));
            // The Orbit chain, the relative-vector carry, and the raymarch all run on doubles.
            DVec3 station = motion.Kind == BodyMotionKind.Orbit
                ? centre + ToD(motion.Orbit.getRelativePositionAtUT(ut).xzy)
                : CommandCameraMath.CarriedByBody(motion.RelNow, centre, CommandCameraOcclusion.Spin(standsOn), dt);
            DVec3 target = ToD(body.getTruePositionAtUT(ut)) + world.Zup.ToWorld(position);

            // A non-finite or non-positive radius is treated as a point target.
            double radius = Finite(radiusM) && radiusM > 0.0 ? radiusM : 0.0;
            // A switched-off station skips the occlusion scan.
            if (powerOff) return Resolved(LineOfSightMath.SwitchedOff(station, target), site, standsOn, centre, station, target);
            entry.Occlusion.UseSite(site);
            // Any mask fallback during the scan makes the answer Unknown instead of an occlusion
            // result built on a fallback.
            int fallbacksBefore = entry.Occlusion.MaskFallbacks;
            string occluder = null;
            List<CelestialBody> all = FlightGlobals.Bodies;
            // The scan stops at the first blocking body, so with several blockers the one earliest
            // in FlightGlobals.Bodies is named.
            for (int i = 0; all != null && occluder == null && i < all.Count; i++)
                {
                    CelestialBody occ = all[i];
                    if (occ == null) continue;
                    DVec3 occCentre = ToD(occ.getTruePositionAtUT(ut));
                    string reason;
                    if (entry.Occlusion.Blocks(
                            occ, station, target,
                            occCentre, ToD(occ.position), CommandCameraOcclusion.Spin(occ),
                            dt, out reason, radius))
                        occluder = occ.bodyName;
                }
            if (entry.Occlusion.MaskFallbacks != fallbacksBefore) return LineOfSightMath.Unknown;
            return Resolved(
                LineOfSightMath.Answer(station, target, occluder, standsOn.bodyName),
                site, standsOn, centre, station, target);
        }

        /// <summary>The resolved site's lens limits, or Unknown when the site is unresolved
        /// or gone.</summary>
        public LensLimits Lens(Kerbcast.Api.NetworkVantage vantage)
        {
            CommandCameraProvider provider = KerbcastCore.Instance?.CommandProvider;
            if (vantage == null || provider == null) return LensLimits.Unknown;
            Sync();
            Entry entry = EntryFor(vantage);
            CommandCameraSite site = entry != null ? entry.Site : null;
            if (site != null && !site.VantageGone)
                return provider.LensLimitsAt(site);
            return LensLimits.Unknown;
        }

        /// <summary>Sets the answer's resolution from the site's lens limits at the
        /// station's air mass and the target's elevation.</summary>
        private static LineOfSightAnswer Resolved(LineOfSightAnswer a,
            CommandCameraSite site, CelestialBody standsOn, DVec3 centre, DVec3 station, DVec3 target)
        {
            CommandCameraProvider provider = KerbcastCore.Instance?.CommandProvider;
            if (provider == null) return a;
            DVec3 up = station - centre;
            double air = CommandCameraOptics.AirAt(standsOn, up.Magnitude);
            double elevationDeg = CommandCameraMath.ElevationDeg(target - station, up);
            // Vacuum is decided only for a flight vantage; other sites pass null.
            bool? vacuum = site.HasVantage && standsOn != null
                ? SpaceLens.OutsideAir(up.Magnitude, standsOn.Radius, standsOn.atmosphere, standsOn.atmosphereDepth)
                : (bool?)null;
            // Arcseconds to radians: 1 arcsec is about 4.85e-6 rad.
            a.ResolutionRad = provider.LensLimitsAt(site, vacuum).ResolutionArcsec(air, elevationDeg) / ArcsecPerRadian;
            return a;
        }

        private Entry EntryFor(Kerbcast.Api.NetworkVantage v)
        {
            // A flight vantage without a name resolves against the active vessel's
            // launchedFrom, so that origin is part of the key.
            bool localVessel = v.Kind == Kerbcast.Api.SiteKind.Vessel && string.IsNullOrEmpty(v.Name);
            // The origin joins the key, so a different active-vessel origin resolves a fresh
            // entry.
            string origin = localVessel ? FlightGlobals.ActiveVessel?.launchedFrom : null;
            CommandVantageKey key = new CommandVantageKey(v, origin);
            float now = Time.realtimeSinceStartup;
            Entry entry;
            if (_entries.TryGetValue(key, out entry))
            {
                // A resolved entry is reused, and an unresolved one is returned as is until its
                // retry time.
                if (entry.Site != null || now < entry.RetryAt) return entry;
            }
            else
            {
                // At 64 vantages the whole cache is wiped instead of evicting one entry.
                if (_entries.Count >= MaxVantages) _entries.Clear();

                entry = new Entry();
                _entries[key] = entry;
            }
            CommandVantage vantage = KerbcastApiImpl.ToCommandVantage(v);
            // A vantage that fails shape validation never becomes valid: park it for good.
            if (vantage == null || vantage.Invalid() != null)
            {
                entry.RetryAt = float.MaxValue;
                return entry;
            }
            string reason;
            string nameError;
            entry.Site = CommandCameraProvider.ResolveVantage(
                vantage, localVessel ? origin : vantage.Name, out reason, out nameError);
            if (entry.Site == null)
            {
                // A name error is permanent; the local vessel's origin and other failures retry on the clock.
                entry.RetryAt = nameError != null && !localVessel ? float.MaxValue : now + RetrySeconds;
                return entry;
            }
            // Occlusion is created only alongside a resolved Site, which Check relies on when it
            // calls UseSite.
            entry.Occlusion = new CommandCameraOcclusion(48, 0u);
            return entry;
        }

        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static DVec3 ToD(Vector3d v)
        {
            return new DVec3(v.x, v.y, v.z);
        }
    }

    /// <summary>Entry key: the vantage's fields plus the launchedFrom origin.</summary>
    internal readonly struct CommandVantageKey : System.IEquatable<CommandVantageKey>
    {
        private readonly Kerbcast.Api.SiteKind _kind;
        private readonly string _name;
        private readonly double _height, _distance, _bearing, _lat, _lon;
        private readonly int _body;
        private readonly uint _pid;
        private readonly string _launchedFrom;

        public CommandVantageKey(Kerbcast.Api.NetworkVantage v, string launchedFrom)
        {
            // Null strings become "" so Equals and GetHashCode never meet null.
            _launchedFrom = launchedFrom ?? "";
            _kind = v.Kind;
            _name = v.Name ?? "";
            _height = v.Height;
            _distance = v.Distance;
            _bearing = v.Bearing;
            _lat = v.Latitude;
            _lon = v.Longitude;
            _body = v.BodyIndex;
            _pid = v.PersistentId;
        }

        public bool Equals(CommandVantageKey o)
        {
            // double.Equals treats NaN as equal to NaN, so a vantage with a NaN field still finds
            // its entry.
            return _kind == o._kind && _name == o._name
                && _height.Equals(o._height) && _distance.Equals(o._distance)
                && _bearing.Equals(o._bearing) && _lat.Equals(o._lat) && _lon.Equals(o._lon)
                && _body == o._body && _pid == o._pid && _launchedFrom == o._launchedFrom;
        }

        public override bool Equals(object obj) { return obj is CommandVantageKey && Equals((CommandVantageKey)obj); }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing.
            unchecked
            {
                int h = (int)_kind;
                h = h * 31 + _name.GetHashCode();
                h = h * 31 + _height.GetHashCode(); h = h * 31 + _distance.GetHashCode(); h = h * 31 + _bearing.GetHashCode();
                h = h * 31 + _lat.GetHashCode(); h = h * 31 + _lon.GetHashCode();
                h = h * 31 + _body; h = h * 31 + _launchedFrom.GetHashCode();
                return h * 31 + (int)_pid;
            }
        }
    }
}
