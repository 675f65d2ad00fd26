/*
 * Works out where a command camera stands and presents it as one site record. Static Resolve
 * methods build a site from a CommNet ground station (read through private CommNetHome fields or
 * its transform), from a launch site's first spawn point offset by bearing and distance, from a
 * latitude and longitude placed on a body's terrain, or from a live vessel found by persistent id
 * or name. Fixed sites carry latitude, longitude and altitude. Vessel sites carry only the vessel
 * and its id, and their position, heading and motion are worked out on each call. NodeName gives
 * every site a string key that KeyFor rebuilds from an API vantage, so the two key formats must
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CommNet;
using KSP.Localization;
using Kerbcast.Api;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Where a command camera is standing: a body and a position on it, or
    /// a vessel it rides along with.
    /// </summary>
    internal sealed class CommandCameraSite
    {
        /// <summary>
        /// Reflection handles on private CommNetHome fields. Each is null if the field is absent,
        /// and FromHome and Read treat a null handle as "not available" rather than failing.
        /// </summary>
        static readonly FieldInfo CommField = Field("comm");
        static readonly FieldInfo BodyField = Field("body");
        static readonly FieldInfo LatField = Field("lat");
        static readonly FieldInfo LonField = Field("lon");
        static readonly FieldInfo AltField = Field("alt");

        /// Used only when neither a CommNet home nor the space center is
        /// available.
        const double FallbackLatitude = -0.105;
        const double FallbackLongitude = -74.567;

        /// How far a spawn point's transform may sit from the ground under
        /// it before it is not trusted.
        const double MaxSpawnAboveGround = 250;

        /// <summary>
        /// Result of SpawnPointOf. Missing means there is no such site or no body, so the next name
        /// is tried silently. Unset means the site exists but gave no usable coordinates, which
        /// ResolveLaunchSite reports through pending. Found means lat, lon and alt were filled.
        /// </summary>
        enum SpawnLookup { Missing, Unset, Found }

        /// Stable key: node name for station and launch sites,
        /// <c>surface:{body}:{lat}:{lon}</c> for surface points and
        /// <c>vessel:{pid}</c> for vessel kinds.
        public string NodeName { get; private set; }
        public string DisplayName { get; private set; }
        public CelestialBody Body { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double Altitude { get; private set; }
        /// <summary>
        /// OnTerrain sets this true and FromHome copies CommNetHome.isKSC; launch and surface sites
        /// clear it again, and vessel sites leave it false.
        /// </summary>
        public bool IsHome { get; private set; }

        /// <summary>
        /// A launch site's spawn point rather than a CommNet home.
        /// </summary>
        public bool IsLaunchSite { get; private set; }
        /// <summary>
        /// Tag naming the path that produced the coordinates, such as "commnet-fields",
        /// "launchsite-transform" or "fallback"; it appears in ToString and in pending messages.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Vessel-kind backing.
        /// </summary>
        public Vessel Vantage { get; private set; }
        /// <summary>
        /// Zero means this is not a vessel site. The id stays set when Vantage becomes null, which
        /// is how VantageGone tells a lost vessel from a fixed site.
        /// </summary>
        public uint VantagePersistentId { get; private set; }

        public bool HasVantage => VantagePersistentId != 0;

        /// <summary>
        /// True only for vessel sites whose vessel reference is null or dead; fixed sites report
        /// false.
        /// </summary>
        public bool VantageGone => HasVantage
            && (Vantage == null || Vantage.state == Vessel.State.DEAD);

        public bool IsSurfacePoint { get; private set; }

        /// <summary>
        /// The launch site's own spawn point, before the camera was moved
        /// out from it.
        /// </summary>
        public bool HasLaunchPoint { get; private set; }
        public double LaunchLatitude { get; private set; }
        public double LaunchLongitude { get; private set; }
        public double LaunchAltitude { get; private set; }

        /// <summary>
        /// Checked in priority order, so a vessel id wins over the surface flag, and a site with no
        /// flag set counts as a station; sites from ResolveHome therefore report Station.
        /// </summary>
        public SiteKind Kind
        {
            get
            {
                if (HasVantage) return SiteKind.Vessel;
                if (IsSurfacePoint) return SiteKind.Surface;
                if (IsLaunchSite) return SiteKind.LaunchSite;
                return SiteKind.Station;
            }
        }

        /// <summary>
        /// Searches non-public instance fields only, so a public field with the same name yields
        /// null.
        /// </summary>
        static FieldInfo Field(string name)
            => typeof(CommNetHome).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Tries weaker sources in turn: a chosen CommNetHome read by FromHome, then the space
        /// center's coordinates on the home body, then the fixed fallback coordinates. Returns null
        /// only when there is no home body. altitudeOffset is added to the node or ground height.
        /// </summary>
        public static CommandCameraSite ResolveHome(double altitudeOffset)
        {
            CommNetHome home = null;
            try
            {
                // A failed scan is logged and treated as "no home", so resolution falls through to
                // the space-center path.
                home = PickHome(UnityEngine.Object.FindObjectsOfType<CommNetHome>());
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Kerbcast][CMDCAM] CommNetHome scan failed: " + e.Message);
            }

            if (home != null)
            {
                var site = FromHome(home, altitudeOffset);
                if (site != null) return site;
            }

            var body = FlightGlobals.GetHomeBody();
            if (body == null) return null;

            var center = SpaceCenter.Instance;
            if (center != null)
                return OnTerrain("KSC", "KSC", body, center.Latitude, center.Longitude,
                    altitudeOffset, "spacecenter");

            return OnTerrain("KSC", "KSC", body, FallbackLatitude, FallbackLongitude,
                altitudeOffset, "fallback");
        }

        /// <summary>
        /// Narrows the list to KSC-flagged homes, or to all non-null homes if none is flagged. With
        /// several candidates it prefers the one nearest the space center, then a name match, then
        /// the first in scan order; an empty list gives null.
        /// </summary>
        static CommNetHome PickHome(CommNetHome[] homes)
        {
            var candidates = new List<CommNetHome>();
            foreach (var home in homes)
            {
                if (home != null && home.isKSC) candidates.Add(home);
            }

            if (candidates.Count == 0)
            {
                foreach (var home in homes)
                {
                    if (home != null) candidates.Add(home);
                }
            }

            if (candidates.Count <= 1)
                return candidates.Count == 1 ? candidates[0] : null;

            var center = SpaceCenter.Instance;
            if (center != null)
            {
                CommNetHome nearest = null;
                float best = float.MaxValue;
                foreach (var home in candidates)
                {
                    var t = home.nodeTransform != null ? home.nodeTransform : home.transform;
                    if (t == null) continue;

                    // Squared distance is enough because only the ordering matters.
                    float d = (t.position - center.transform.position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        nearest = home;
                    }
                }

                if (nearest != null) return nearest;
            }

            foreach (var home in candidates)
            {
                // Reached only when there is no SpaceCenter or no candidate had a transform.
                if (home.nodeName == "KSC"
                    || (home.nodeName ?? "").IndexOf("Kerbal Space Center", StringComparison.OrdinalIgnoreCase) >= 0)
                    return home;
            }

            return candidates[0];
        }

        /// <summary>
        /// Tries launchedFrom, then "LaunchPad" when fallbackToPad is set. The first Found spawn
        /// point is moved distance along bearingDeg on a sphere of the body's radius (same units),
        /// and the camera is put height above the terrain there. On failure pending holds the first
        /// Unset reason, or stays null if every name was Missing.
        /// </summary>
        public static CommandCameraSite ResolveLaunchSite(string launchedFrom, double distance,
            double bearingDeg, double height, out string pending, bool fallbackToPad = true)
        {
            pending = null;
            var setup = PSystemSetup.Instance;
            if (setup == null)
            {
                pending = "PSystemSetup not ready";
                return null;
            }

            var names = fallbackToPad
                ? new[] { launchedFrom, "LaunchPad" }
                : new[] { launchedFrom };

            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;

                try
                {
                    var lookup = SpawnPointOf(setup, name, out CelestialBody body,
                        out double lat, out double lon, out double alt, out string source);
                    if (lookup == SpawnLookup.Missing) continue;

                    if (lookup == SpawnLookup.Unset)
                    {
                        // Only the first Unset reason is kept, so the message names the preferred
                        // site rather than the pad fallback.
                        if (pending == null)
                            pending = "'" + name + "' spawn point unset (" + source + ")";
                        continue;
                    }

                    // The camera stands away from the spawn point. The spawn point itself is kept
                    // in the Launch* properties.
                    CommandCameraMath.Destination(lat, lon, bearingDeg, distance, body.Radius,
                        out double siteLat, out double siteLon);

                    var site = OnTerrain(name, setup.GetLaunchSiteDisplayName(name), body,
                        siteLat, siteLon, height, source);
                    // OnTerrain marks every site as home, so launch sites undo that here.
                    site.IsHome = false;
                    site.IsLaunchSite = true;
                    // A NaN altitude means no launch point, although lat and lon are still copied.
                    site.HasLaunchPoint = !double.IsNaN(alt);
                    site.LaunchLatitude = lat;
                    site.LaunchLongitude = lon;
                    site.LaunchAltitude = alt;
                    // Clears a reason left by an earlier Unset name. For example, if launchedFrom
                    // is unset but LaunchPad is found, the call succeeds with pending null.
                    pending = null;
                    return site;
                }
                catch (Exception e)
                {
                    // An exception on one name moves on to the next name and leaves pending as it
                    // was.
                    Debug.LogWarning("[Kerbcast][CMDCAM] launch site '" + name + "' not usable: " + e.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// A space-center facility takes precedence over a launch site of the same name, and only
        /// the first spawn point is read. Stored coordinates are used when they are set and
        /// Plausible. Otherwise the spawn transform is projected onto the body and accepted only if
        /// it is plausible and close to the ground.
        /// </summary>
        static SpawnLookup SpawnPointOf(PSystemSetup setup, string name, out CelestialBody body,
            out double lat, out double lon, out double alt, out string source)
        {
            body = null;
            lat = lon = alt = 0;
            source = "launchsite";

            bool stored;
            Func<Transform> transformOf;
            var facility = setup.GetSpaceCenterFacility(name);
            if (facility != null && facility.spawnPoints != null && facility.spawnPoints.Length != 0)
            {
                var point = facility.spawnPoints[0];
                point.GetSpawnPointLatLonAlt(ref lat, ref lon, ref alt);
                stored = point.latlonaltSet;
                body = facility.hostBody;
                // The transform is fetched lazily, only when the stored coordinates are unusable.
                transformOf = point.GetSpawnPointTransform;
            }
            else
            {
                var launchSite = setup.GetLaunchSite(name);
                if (launchSite == null || launchSite.spawnPoints == null || launchSite.spawnPoints.Length == 0)
                    return SpawnLookup.Missing;

                var point = launchSite.spawnPoints[0];
                point.GetSpawnPointLatLonAlt(ref lat, ref lon, ref alt);
                stored = point.latlonaltSet;
                body = launchSite.Body;
                transformOf = point.GetSpawnPointTransform;
            }

            if (body == null) body = FlightGlobals.GetHomeBody();
            if (body == null) return SpawnLookup.Missing;

            if (stored && Plausible(lat, lon)) return SpawnLookup.Found;

            // "stored-zero" covers any stored coordinates that failed Plausible, including NaN
            // ones. The tag travels with an Unset result into the pending message.
            source = stored ? "stored-zero" : "stored-unset";

            Transform spawn = null;
            try
            {
                spawn = transformOf();
            }
            catch (Exception) { }

            if (spawn == null) return SpawnLookup.Unset;

            body.GetLatLonAlt(spawn.position, out double spawnLat, out double spawnLon, out double spawnAlt);
            if (!Plausible(spawnLat, spawnLon) || double.IsNaN(spawnAlt)) return SpawnLookup.Unset;

            double ground;
            try
            {
                ground = body.TerrainAltitude(spawnLat, spawnLon, false);
            }
            catch (Exception)
            {
                return SpawnLookup.Unset;
            }

            // Ground below sea level counts as 0. Example: with ground 70, a spawnAlt of 80
            // differs by 10 and is accepted, but 400 differs by 330 and is Unset. With ground -50
            // (taken as 0), a spawnAlt of 5 is accepted.
            if (Math.Abs(spawnAlt - Math.Max(ground, 0)) > MaxSpawnAboveGround)
                return SpawnLookup.Unset;

            lat = spawnLat;
            lon = spawnLon;
            alt = spawnAlt;
            source = "launchsite-transform";
            return SpawnLookup.Found;
        }

        /// <summary>
        /// Rejects NaN and the exact origin, where both |lat| and |lon| are below 1e-6, as unfilled
        /// values; (0, 12) passes.
        /// </summary>
        static bool Plausible(double lat, double lon)
            => !double.IsNaN(lat) && !double.IsNaN(lon)
               && (Math.Abs(lat) >= 1e-6 || Math.Abs(lon) >= 1e-6);

        static CommandCameraSite FromHome(CommNetHome home, double altitudeOffset)
        {
            // The body comes from the private field, then a CelestialBody in the parent hierarchy,
            // then the home body.
            var body = Read<CelestialBody>(BodyField, home)
                ?? home.GetComponentInParent<CelestialBody>()
                ?? FlightGlobals.GetHomeBody();
            if (body == null) return null;

            string node = string.IsNullOrEmpty(home.nodeName) ? "KSC" : home.nodeName;
            string display = Localise(home.displaynodeName, node);

            // The private coordinates are used only when the comm field holds an object and all
            // three coordinate fields read back as doubles. Otherwise the node's transform is
            // projected instead.
            if (Read<object>(CommField, home) != null
                && LatField?.GetValue(home) is double lat
                && LonField?.GetValue(home) is double lon
                && AltField?.GetValue(home) is double alt)
            {
                return new CommandCameraSite
                {
                    NodeName = node,
                    DisplayName = display,
                    Body = body,
                    Latitude = lat,
                    Longitude = lon,
                    Altitude = alt + altitudeOffset,
                    IsHome = home.isKSC,
                    Source = "commnet-fields",
                };
            }

            var t = home.nodeTransform != null ? home.nodeTransform : home.transform;
            if (t != null)
            {
                body.GetLatLonAlt(t.position, out double tLat, out double tLon, out double tAlt);
                // NaN and altitudes outside -1000 to 20000 are rejected; a transform projected to
                // 25000, for example, gives null.
                if (!double.IsNaN(tAlt) && tAlt > -1000 && tAlt < 20000)
                {
                    return new CommandCameraSite
                    {
                        NodeName = node,
                        DisplayName = display,
                        Body = body,
                        Latitude = tLat,
                        Longitude = tLon,
                        Altitude = tAlt + altitudeOffset,
                        IsHome = home.isKSC,
                        Source = "commnet-transform",
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// A terrain lookup that throws leaves ground at 0, so the site sits altitudeOffset above
        /// sea level.
        /// </summary>
        static CommandCameraSite OnTerrain(string node, string display, CelestialBody body,
            double lat, double lon, double altitudeOffset, string source)
        {
            double ground = 0;
            try
            {
                ground = body.TerrainAltitude(lat, lon, false);
            }
            catch (Exception) { }

            // On an ocean body, a point with terrain at -120 is placed on the water surface at 0
            // rather than on the seabed; bodies without an ocean keep the negative height.
            if (body.ocean && ground < 0) ground = 0;

            return new CommandCameraSite
            {
                NodeName = node,
                DisplayName = display,
                Body = body,
                Latitude = lat,
                Longitude = lon,
                Altitude = ground + altitudeOffset,
                IsHome = true,
                Source = source,
            };
        }

        /// <summary>
        /// Matches the node name exactly and case-sensitively, taking the first match. Unlike
        /// ResolveHome, a failed scan or a failed FromHome gives null with no fallback.
        /// </summary>
        public static CommandCameraSite ResolveStation(string nodeName, double height)
        {
            CommNetHome[] homes;
            try
            {
                homes = UnityEngine.Object.FindObjectsOfType<CommNetHome>();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Kerbcast][CMDCAM] CommNetHome scan failed: " + e.Message);
                return null;
            }

            foreach (var home in homes)
            {
                if (home != null && string.Equals(home.nodeName, nodeName, StringComparison.Ordinal))
                    return FromHome(home, height);
            }

            return null;
        }

        /// <summary>
        /// The key uses invariant culture and five decimals, so 1.234567 becomes "1.23457" in any
        /// locale, and points that round alike share a key. KeyFor's Surface case must format the
        /// same way.
        /// </summary>
        public static CommandCameraSite ResolveSurface(CelestialBody body, double lat, double lon, double height)
        {
            var inv = CultureInfo.InvariantCulture;
            string node = string.Format(inv, "surface:{0}:{1:F5}:{2:F5}", body.bodyName, lat, lon);
            var site = OnTerrain(node, body.bodyName, body, lat, lon, height, "surface");
            site.IsHome = false;
            site.IsSurfacePoint = true;
            return site;
        }

        public static CommandCameraSite ResolveVessel(uint persistentId)
        {
            // Id 0 marks "no vessel" in this class, so it is never looked up.
            if (persistentId == 0 || FlightGlobals.Vessels == null) return null;

            foreach (var v in FlightGlobals.Vessels)
            {
                if (v != null && v.persistentId == persistentId)
                    return FromVessel(v);
            }

            return null;
        }

        /// <summary>
        /// No coordinates are stored, so Latitude, Longitude and Altitude stay 0. Body is a
        /// snapshot that TryVantagePosition and FollowMerge refresh.
        /// </summary>
        static CommandCameraSite FromVessel(Vessel v)
        {
            return new CommandCameraSite
            {
                NodeName = "vessel:" + v.persistentId,
                DisplayName = v.vesselName,
                Body = v.mainBody,
                Source = "vessel",
                Vantage = v,
                VantagePersistentId = v.persistentId,
            };
        }

        /// <summary>
        /// Follows the vantage onto the vessel it was merged into.
        /// </summary>
        public bool FollowMerge(uint oldPid, uint newPid)
        {
            // If the mapped id equals the current one, nothing changes and false is returned. If
            // no vessel has the mapped id, the site keeps its old vessel and also returns false.
            uint merged = CommandCameraMath.MergedPersistentId(VantagePersistentId, oldPid, newPid);
            if (merged == VantagePersistentId) return false;

            if (!FlightGlobals.FindVessel(merged, out Vessel vessel) || vessel == null)
                return false;

            Vantage = vessel;
            VantagePersistentId = merged;
            if (vessel.mainBody != null) Body = vessel.mainBody;
            return true;
        }

        /// <summary>
        /// Exact name comparison; if several vessels share the name, the first in
        /// FlightGlobals.Vessels wins.
        /// </summary>
        public static CommandCameraSite ResolveVessel(string name)
        {
            if (string.IsNullOrEmpty(name) || FlightGlobals.Vessels == null) return null;

            foreach (var v in FlightGlobals.Vessels)
            {
                if (v != null && v.vesselName == name)
                    return FromVessel(v);
            }

            return null;
        }

        public bool TryVantagePosition(double ut, out Vector3d world, out string source)
        {
            world = default(Vector3d);
            source = null;

            var v = Vantage;
            if (v == null || v.state == Vessel.State.DEAD || v.mainBody == null) return false;

            // A side effect: the site's Body follows the vessel into whatever body it now orbits
            // or sits on.
            Body = v.mainBody;
            return PicturePass.TryCraftPoint(v, ut, out world, out source);
        }

        /// <summary>
        /// Uses the up axis of the reference transform, or of the vessel's own transform, as
        /// forward; a length not above 0.5 is rejected.
        /// </summary>
        public bool TryVantageForward(out Vector3d forward)
        {
            forward = default(Vector3d);

            var v = Vantage;
            if (v == null || v.state == Vessel.State.DEAD) return false;

            var t = v.ReferenceTransform != null ? v.ReferenceTransform : v.transform;
            if (t == null) return false;

            forward = t.up;
            return forward.magnitude > 0.5;
        }

        /// <summary>
        /// A vessel that is landed or splashed is described as a surface point at the position just
        /// computed, and any other vessel by its orbit. A vessel with neither fails. Fixed sites
        /// rebuild their world position from the stored coordinates on each call.
        /// </summary>
        public bool TryStationMotion(double ut, out BodyMotion motion)
        {
            motion = default(BodyMotion);

            var v = Vantage;
            if (HasVantage)
            {
                if (!TryVantagePosition(ut, out Vector3d world, out _)) return false;

                if (v.LandedOrSplashed)
                    motion = BodyMotion.OnSurface(v.mainBody, world);
                else if (v.orbit != null)
                    motion = BodyMotion.OnOrbit(v.orbit);
                else
                    return false;

                return true;
            }

            if (Body == null) return false;

            motion = BodyMotion.OnSurface(Body, Body.GetWorldSurfacePosition(Latitude, Longitude, Altitude));
            return true;
        }

        /// <summary>
        /// Builds the same key NodeName holds for each kind, so a requested vantage can be matched
        /// to an existing site. An empty launch-site name and an unknown kind both give null; the
        /// surface key formats vantage.Body where sites use bodyName.
        /// </summary>
        public static string KeyFor(CommandVantage vantage)
        {
            if (vantage == null) return null;

            switch (vantage.Kind)
            {
                case CommandVantageKind.Station:
                    return vantage.Name;
                case CommandVantageKind.LaunchSite:
                    return vantage.Name.Length > 0 ? vantage.Name : null;
                case CommandVantageKind.Vessel:
                    return "vessel:" + vantage.PersistentId;
                case CommandVantageKind.Surface:
                    return string.Format(CultureInfo.InvariantCulture, "surface:{0}:{1:F5}:{2:F5}",
                        vantage.Body, vantage.Latitude, vantage.Longitude);
                default:
                    return null;
            }
        }

        /// <summary>
        /// True for a live vessel that is not dead, or else for a saved protoVessel with the same
        /// id that passes SubjectTrack.RecordCounts. Id 0 is never found.
        /// </summary>
        public static bool VantageExists(uint persistentId)
        {
            if (persistentId == 0) return false;

            if (FlightGlobals.FindVessel(persistentId, out Vessel vessel)
                && vessel != null && vessel.state != Vessel.State.DEAD)
                return true;

            var protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos == null) return false;

            for (int i = 0; i < protos.Count; i++)
            {
                if (SubjectTrack.RecordCounts(protos[i]) && protos[i].persistentId == persistentId)
                    return true;
            }

            return false;
        }

        public CelestialBody StationBody
        {
            get
            {
                // Fixed sites report their stored Body; vessel sites report the vessel's current
                // body, or null once the vessel reference is gone.
                if (!HasVantage) return Body;
                return Vantage != null ? Vantage.mainBody : null;
            }
        }

        public string VantageName => Vantage != null ? Vantage.vesselName : "";

        /// <summary>
        /// Only text starting with '#' is treated as a localisation tag. An empty result, or a tag
        /// that comes back still starting with '#', falls back, as does a throwing Localizer.
        /// </summary>
        static string Localise(string text, string fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            if (!text.StartsWith("#", StringComparison.Ordinal)) return text;

            try
            {
                string localised = Localizer.Format(text);
                return string.IsNullOrEmpty(localised) || localised.StartsWith("#", StringComparison.Ordinal)
                    ? fallback
                    : localised;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns null for a missing field, a null target, a throwing read, or a value that is not
        /// a T.
        /// </summary>
        static T Read<T>(FieldInfo field, object target) where T : class
        {
            if (field == null || target == null) return null;

            try
            {
                return field.GetValue(target) as T;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The vessel form shows the id and whether the vessel is loaded instead of coordinates,
        /// which vessel sites do not hold.
        /// </summary>
        public override string ToString()
        {
            if (!HasVantage)
                return string.Format("node={0} name='{1}' body={2} lat={3:F5} lon={4:F5} alt={5:F1} home={6} source={7}",
                    NodeName, DisplayName, Body?.bodyName, Latitude, Longitude, Altitude, IsHome, Source);

            return string.Format("node={0} name='{1}' body={2} vessel={3} loaded={4} source={5}",
                NodeName, DisplayName, Body?.bodyName, VantagePersistentId,
                Vantage != null && Vantage.loaded, Source);
        }
    }
}
