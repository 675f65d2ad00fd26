/*
 * Turns a destination for the camera lens into one record of body, latitude, longitude and
 * altitude, or into a pinned vessel. A destination can be a CommNet ground station, the home space
 * center, a launch site, a point picked on the map or a vessel. Each static Resolve method builds
 * that record through FromHome, OnTerrain or FromVessel. Launch sites go through SpawnPointOf,
 * which tries the stored spawn position, then the spawn transform, then PQSCity placement, and
 * then PlacedUnbuilt while the body's PQS is inactive. Instance members re-read a pinned vessel
 * for position, forward, motion and vacuum, and FollowMerge re-addresses it after a dock or
 * uncouple. Exceptions from game calls are caught, and the failing candidate becomes null or is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CommNet;
using Kerbcast.Api;
using KSP.Localization;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// What we learned about where a destination is, and whether that vantage still exists.
    /// </summary>
    internal sealed class CommandCameraSite
    {
        // Used only when neither CommNetHome nor SpaceCenter.Instance can be had.
        private const double FallbackLatitude  = -0.105;
        private const double FallbackLongitude = -74.567;

        // A point placed through its PQSCity farther than this from the body's radius is a misread.
        private const double MaxCityFromSurface = 20000.0;

        // A spawn transform this far from the terrain under it has been misread.
        private const double MaxSpawnAboveGround = 250.0;

        #region fields

        // CommNetHome's site fields, reflected once.
        private static readonly FieldInfo CommField = Field("comm");
        /// <summary>
        /// Any of these is null when CommNetHome has no such non-public instance field. Read then
        /// returns null, or the lat, lon and alt values fail their type test, so FromHome skips the
        /// stored-field branch.
        /// </summary>
        private static readonly FieldInfo BodyField = Field("body");
        private static readonly FieldInfo LatField  = Field("lat");
        private static readonly FieldInfo LonField  = Field("lon");
        private static readonly FieldInfo AltField  = Field("alt");

        /// <summary>
        /// The key a site is looked up by: the station node name, a launch site name, "vessel:"
        /// plus the persistent id, or "surface:" with the body and five-decimal coordinates. KeyFor
        /// builds these same strings.
        /// </summary>
        public string    NodeName     { get; private set; }
        public string    DisplayName  { get; private set; }
        /// <summary>
        /// For a vessel vantage, TryVantagePosition and FollowMerge overwrite this with the
        /// vessel's current main body.
        /// </summary>
        public CelestialBody Body     { get; private set; }
        public double    Latitude     { get; private set; }
        public double    Longitude    { get; private set; }
        /// <summary>
        /// Already includes the caller's height offset. A vessel site leaves it at 0, because
        /// FromVessel sets no coordinates.
        /// </summary>
        public double    Altitude     { get; private set; }
        /// <summary>
        /// OnTerrain always sets this true and FromHome copies isKSC. The launch-site and surface
        /// resolvers reset it to false after building.
        /// </summary>
        public bool      IsHome       { get; private set; }
        /// <summary>The destination is a CommNet station node.</summary>
        public bool      IsCommNetHome       { get; private set; }
        /// <summary>
        /// Copied from the CommNetHome so that StationEnabled and StationOffReason can apply the
        /// game's rules without finding the node again.
        /// </summary>
        public bool      StationIsKsc { get; private set; }
        public bool      StationIsPermanent { get; private set; }
        /// <summary>A launch site pinned before its vessel spawns.</summary>
        public bool      IsLaunchSite { get; private set; }
        /// <summary>
        /// Names the branch that produced the position, such as commnet-fields, spacecenter,
        /// fallback or pqscity; ToString prints it.
        /// </summary>
        public string    Source       { get; private set; }
        /// <summary>
        /// The vessel the lens is pinned to. May be null or unloaded.
        /// </summary>
        public Vessel    Vantage      { get; private set; }
        /// <summary>
        /// Zero means no vessel vantage, and HasVantage and Kind rely on that. This is why both
        /// ResolveVessel(uint) and VantageExists turn a zero id away.
        /// </summary>
        public uint      VantagePersistentId { get; private set; }
        public bool      HasVantage   { get { return VantagePersistentId != 0; } }
        /// <summary>
        /// True while a vessel is addressed but its object is missing or dead. This separates a
        /// lost vessel from a site that never had one.
        /// </summary>
        public bool      VantageGone  { get { return HasVantage && (Vantage == null || Vantage.state == Vessel.State.DEAD); } }
        /// <summary>
        /// A point on a body, not a station — the map's picker.
        /// </summary>
        public bool      IsSurfacePoint { get; private set; }
        /// <summary>
        /// Whether the launch site's spawn point was found with a usable altitude.
        /// </summary>
        public bool      HasLaunchPoint { get; private set; }
        /// <summary>
        /// Where the launch site's spawn point is, when HasLaunchPoint.
        /// </summary>
        public double    LaunchLatitude  { get; private set; }
        public double    LaunchLongitude { get; private set; }
        public double    LaunchAltitude  { get; private set; }

        /// <summary>
        /// Checked in priority order: a vessel vantage wins over the surface flag, and the surface
        /// flag wins over the launch-site flag. Home, station and fallback results all fall through
        /// to Station.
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

        #endregion

        #region resolution

        /// <summary>
        /// Returns null instead of throwing when the type has no such non-public instance field.
        /// </summary>
        private static FieldInfo Field(string name)
        {
            return typeof(CommNetHome).GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// The home station: the KSC's CommNet node, else the space center, else a fixed point.
        /// </summary>
        public static CommandCameraSite ResolveHome(double altitudeOffset)
        {
            // The chosen CommNet node is tried first. If FromHome gives nothing, the space
            // center's coordinates and then the fixed fallback pair are placed on the terrain
            // through OnTerrain.
            CommNetHome home = null;
            // Any exception from the scan is logged and leaves home null, so resolution goes on to
            // the space-center path.
            try { home = PickHome(UnityEngine.Object.FindObjectsOfType<CommNetHome>()); }
            catch (Exception e)
            { UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] CommNetHome scan failed: " + e.Message); }

            if (home != null)
            {
                // FromHome gives null when no body can be found, or when neither the stored fields
                // nor a transform altitude within range can be used.
                CommandCameraSite site = FromHome(home, altitudeOffset, quiet: false);
                if (site != null) return site;
            }

            CelestialBody body = FlightGlobals.GetHomeBody();
            // Without a home body neither fallback can be placed, so the whole resolution gives
            // null.
            if (body == null) return null;

            SpaceCenter c = SpaceCenter.Instance;
            if (c != null)
                return OnTerrain("KSC", "KSC", body, c.Latitude, c.Longitude, altitudeOffset, "spacecenter");

            return OnTerrain("KSC", "KSC", body,
                FallbackLatitude, FallbackLongitude, altitudeOffset, "fallback");
        }

        /// <summary>
        /// Among the comm nodes marked KSC (or all of them, when none is), the one nearest the
        /// space center; without one, the node named KSC.
        /// </summary>
        private static CommNetHome PickHome(CommNetHome[] homes)
        {
            // Example: three nodes with one marked isKSC gives that node at once. Three unmarked
            // nodes make all three candidates, and the one nearest the space center is picked.
            var kscHomes = new List<CommNetHome>();
            foreach (CommNetHome h in homes)
                if (h != null && h.isKSC) kscHomes.Add(h);

            // Some installs do not mark the node KSC; then every node is a candidate.
            if (kscHomes.Count == 0)
                foreach (CommNetHome h in homes)
                    if (h != null) kscHomes.Add(h);

            // No candidates gives null and a single candidate is returned with no distance test.
            if (kscHomes.Count <= 1)
                return kscHomes.Count == 1 ? kscHomes[0] : null;

            SpaceCenter c = SpaceCenter.Instance;
            if (c != null)
            {
                CommNetHome nearest = null;
                // Squared distances order the same way as distances, so no square root is needed.
                float best = float.MaxValue;
                foreach (CommNetHome h in kscHomes)
                {
                    Transform t = h.nodeTransform != null ? h.nodeTransform : h.transform;
                    if (t == null) continue;
                    float d = (t.position - c.transform.position).sqrMagnitude;
                    if (d < best) { best = d; nearest = h; }
                }
                if (nearest != null) return nearest;
            }

            // Reached only when there is no space center, or when every candidate's transform was
            // null.
            foreach (CommNetHome h in kscHomes)
                if (h.nodeName == "KSC"
                    || (h.nodeName ?? "").IndexOf("Kerbal Space Center", StringComparison.OrdinalIgnoreCase) >= 0)
                    return h;

            // No name matched, so the first candidate in scan order is used.
            return kscHomes[0];
        }

        /// <summary>
        /// Where a vision craft is launched from, and so the point the lens stands beside before
        /// that craft exists. With <paramref name="fallbackToPad"/> the KSC pad is tried when the
        /// named site cannot be used.
        /// </summary>
        public static CommandCameraSite ResolveLaunchSite(string launchedFrom, double distance,
            double bearingDeg, double height, out string pending, bool fallbackToPad = true)
        {
            // pending holds the first unset-spawn reason and is cleared once a name succeeds. A
            // null result with a non-null pending therefore means a site exists but has no usable
            // position yet.
            pending = null;
            PSystemSetup ps = PSystemSetup.Instance;
            // Launch sites are looked up through PSystemSetup, so nothing can be found before it
            // exists, and pending says so.
            if (ps == null) { pending = "PSystemSetup not ready"; return null; }

            // The named site first, then the pad when falling back.
            string[] pass = fallbackToPad
                ? new string[] { launchedFrom, "LaunchPad" }
                : new string[] { launchedFrom };
            foreach (string name in pass)
            {
                // A null or empty launchedFrom is skipped, which leaves only the pad when falling
                // back.
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    CelestialBody body;
                    double lat, lon, alt;
                    string where;
                    SpawnLookup found = SpawnPointOf(ps, name, out body, out lat, out lon, out alt, out where);
                    // Missing moves on silently. Unset records a reason but also moves on, so the
                    // pad can still answer.
                    if (found == SpawnLookup.Missing) continue;
                    if (found == SpawnLookup.Unset)
                    {
                        if (pending == null) pending = "'" + name + "' spawn point unset (" + where + ")";
                        continue;
                    }

                    double vlat, vlon;
                    // The lens point lies distance away from the spawn point along bearingDeg,
                    // computed with the body's radius. OnTerrain then stands it height above the
                    // terrain there.
                    CommandCameraMath.Destination(lat, lon, bearingDeg, distance, body.Radius, out vlat, out vlon);
                    CommandCameraSite site = OnTerrain(name, ps.GetLaunchSiteDisplayName(name),
                        body, vlat, vlon, height, where);
                    site.IsHome = false;
                    // A launch site, not the map's surface point.
                    site.IsLaunchSite = true;
                    // Where the spawn point stood, when it had a usable altitude.
                    site.HasLaunchPoint = !double.IsNaN(alt);
                    // HasLaunchPoint can be false only through a NaN stored altitude, because the
                    // transform and city branches reject a NaN altitude before returning Found.
                    site.LaunchLatitude = lat;
                    site.LaunchLongitude = lon;
                    site.LaunchAltitude = alt;
                    pending = null;
                    return site;
                }
                catch (Exception e)
                { UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] launch site '" + name + "' not usable: " + e.Message); }
            }

            // Every name was missing, unset or threw. pending keeps the first unset reason, or
            // stays null when all names were missing or threw.
            return null;
        }

        /// <summary>
        /// Missing means no such site or no body. Unset means the site exists but no usable
        /// position was found. Found means the out values hold a position.
        /// </summary>
        private enum SpawnLookup { Missing, Unset, Found }

        /// <summary>
        /// Space center facilities are checked before plain launch sites, and only the first spawn
        /// point of either is read.
        /// </summary>
        private static SpawnLookup SpawnPointOf(PSystemSetup setup, string name,
            out CelestialBody body, out double lat, out double lon, out double alt, out string source)
        {
            body = null;
            lat = lon = alt = 0;
            source = "launchsite";
            bool set;
            System.Func<Transform> transformGetter;
            // Only the facility branch sets a spawn transform path. PlacedUnbuilt needs it to find
            // the spawn node inside the facility's level prefab.
            string transformURL = null;
            LaunchSite ls = null;

            PSystemSetup.SpaceCenterFacility facility = setup.GetSpaceCenterFacility(name);
            if (facility != null && facility.spawnPoints != null && facility.spawnPoints.Length > 0)
            {
                var sp = facility.spawnPoints[0];
                sp.GetSpawnPointLatLonAlt(ref lat, ref lon, ref alt);
                set = sp.latlonaltSet;
                body = facility.hostBody;
                transformGetter = sp.GetSpawnPointTransform;
                transformURL = sp.spawnTransformURL;
            }
            else
            {
                // Cleared so that PlacedUnbuilt takes the launch-site city branch rather than the
                // facility branch when the facility had no spawn points.
                facility = null;
                ls = setup.GetLaunchSite(name);
                if (ls == null || ls.spawnPoints == null || ls.spawnPoints.Length == 0)
                    return SpawnLookup.Missing;

                var sp = ls.spawnPoints[0];
                sp.GetSpawnPointLatLonAlt(ref lat, ref lon, ref alt);
                set = sp.latlonaltSet;
                body = ls.Body;
                transformGetter = sp.GetSpawnPointTransform;
            }

            // A site with no host body is taken to be on the home body.
            if (body == null) body = FlightGlobals.GetHomeBody();
            if (body == null) return SpawnLookup.Missing;

            // A stored position counts only when it is set and is not (0,0). Otherwise the source
            // becomes stored-zero or stored-unset and the transform is tried.
            if (set && Plausible(lat, lon)) return SpawnLookup.Found;

            source = set ? "stored-zero" : "stored-unset";

            // The spawn transform, accepted only when it stands near the terrain under it;
            // otherwise it is placed through its PQSCity.
            Transform spawn = null;
            // An exception from the getter leaves spawn null, which skips both transform checks.
            try { spawn = transformGetter(); }
            catch (Exception) { }

            if (spawn != null)
            {
                // The transform's world position is read as body coordinates, with sAlt as its
                // altitude.
                body.GetLatLonAlt(spawn.position, out double sLat, out double sLon, out double sAlt);
                double terrain = double.NaN;
                if (Plausible(sLat, sLon) && !double.IsNaN(sAlt))
                {
                    try { terrain = body.TerrainAltitude(sLat, sLon); }
                    catch (Exception) { }
                }
                // The terrain is floored at 0 for this test. Example: terrain of -40 counts as 0,
                // so a transform at sAlt 70 is off by 70 and passes. One at sAlt 400 fails the 250
                // limit and goes to PQSCity placement.
                if (!double.IsNaN(terrain) && Math.Abs(sAlt - Math.Max(terrain, 0.0)) <= MaxSpawnAboveGround)
                {
                    lat = sLat; lon = sLon; alt = sAlt; source = "launchsite-transform";
                    return SpawnLookup.Found;
                }

                // Vector3.zero places the transform's own origin.
                if (PlacedByCity(spawn, Vector3.zero, body, out lat, out lon, out alt))
                {
                    source = "pqscity";
                    return SpawnLookup.Found;
                }
            }

            // Further placement runs only on a body whose PQS controller exists but is inactive.
            // Otherwise the site stays Unset.
            if (body.pqsController == null || body.pqsController.isActive) return SpawnLookup.Unset;

            // The PQS is not built: place the site from its facility model or its city.
            string placed;
            if (PlacedUnbuilt(facility, transformURL, ls, body, out lat, out lon, out alt, out placed))
            {
                source = placed;
                return SpawnLookup.Found;
            }

            return SpawnLookup.Unset;
        }

        /// <summary>
        /// A site's position while its PQS is not built: from the facility's level model, the
        /// facility transform, or the launch site's city.
        /// </summary>
        private static bool PlacedUnbuilt(PSystemSetup.SpaceCenterFacility facility, string spawnPath,
            LaunchSite site, CelestialBody body,
            out double lat, out double lon, out double alt, out string source)
        {
            // NaN marks failure. Each PlacedByCity call overwrites these, so only the values from
            // a true result matter.
            lat = lon = alt = double.NaN;
            source = null;
            // Once a facility is present, the launch-site city is never tried, and failure ends
            // here.
            if (facility != null && facility.facilityTransform != null)
            {
                // Prefab route first. The spawn path is found inside the prefab of the facility's
                // current level, and its offset is expressed in the model's space before the
                // model's city places it.
                if (SpawnInPrefab(facility, spawnPath, out Transform model, out Vector3 inModel)
                    && PlacedByCity(model, inModel, body, out lat, out lon, out alt))
                {
                    source = "pqscity-prefab";
                    return true;
                }
                // Without the prefab route, the facility transform's own origin is placed.
                if (PlacedByCity(facility.facilityTransform, Vector3.zero, body,
                        out lat, out lon, out alt))
                {
                    source = "pqscity-facility";
                    return true;
                }
                return false;
            }

            // A plain launch site offers only its city's origin, so no spawn offset inside the
            // site is applied.
            PQSCity city = site != null ? site.pqsCity : null;
            if (city != null && PlacedByCity(city.transform, Vector3.zero, body, out lat, out lon, out alt))
            {
                source = "pqscity-origin";
                return true;
            }
            return false;
        }

        /// <summary>
        /// The facility's model and the spawn point's offset inside it, read from the prefab of
        /// the facility's current level.
        /// </summary>
        private static bool SpawnInPrefab(PSystemSetup.SpaceCenterFacility facility, string spawnPath,
            out Transform model, out Vector3 inModel)
        {
            model = null;
            inModel = Vector3.zero;
            try
            {
                // The path is split into a model name and a remainder. With no remainder there is
                // no node to find in the prefab, so the method fails.
                CommandCameraMath.SplitSpawnPath(spawnPath, out string modelName, out string rest);
                var upgradeable = facility.facilityTransform.GetComponent<Upgradeables.UpgradeableObject>();
                var levels = upgradeable != null ? upgradeable.UpgradeLevels : null;
                if (levels == null || levels.Length == 0 || rest.Length == 0) return false;

                // The upgradeable's own facility transform is used when its name matches the model
                // name. Otherwise a child of the facility transform with that name is looked for.
                model = upgradeable.FacilityTransform;
                if (model == null || model.name != modelName)
                    model = facility.facilityTransform.Find(modelName);
                if (model == null) return false;

                // A level that cannot be read stays 0.0, and FacilityLevelIndex turns the level
                // into an index into levels.
                double fl = 0.0;
                try { fl = facility.GetFacilityLevel(); }
                catch (Exception) { }

                var level = levels[CommandCameraMath.FacilityLevelIndex(fl, levels.Length)];
                GameObject prefab = level != null ? level.facilityPrefab : null;
                Transform prefabSpawn = prefab != null ? prefab.transform.Find(rest) : null;
                if (prefabSpawn == null) return false;

                // Walks from the spawn node up to the prefab root, applying each link's scale,
                // rotation and position, so inModel ends in the root's space without the root's
                // own transform. Example: a node at local (0,2,0) under a parent at (10,0,0), with
                // no rotation and unit scale, gives (10,2,0).
                for (Transform t = prefabSpawn; t != prefab.transform; t = t.parent)
                {
                    // Reaching null before the root means the node is not under the prefab.
                    if (t == null) return false;
                    inModel = t.localPosition + t.localRotation
                              * Vector3.Scale(t.localScale, inModel);
                }
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] spawn point from the facility's model failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The first component of type T on the transform or one of its ancestors.
        /// </summary>
        private static T InParents<T>(Transform t) where T : Component
        {
            for (; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            // For a component type default(T) is null, so callers test the result for null.
            return default(T);
        }

        /// <summary>
        /// The position <paramref name="local"/> under <paramref name="t"/> takes once its PQSCity
        /// is placed on the body by the city's own reposition and reorient settings.
        /// </summary>
        private static bool PlacedByCity(Transform t, Vector3 local, CelestialBody body,
            out double lat, out double lon, out double alt)
        {
            lat = lon = alt = double.NaN;
            try
            {
                // The city is the nearest PQSCity at or above t, and the PQS is the nearest PQS at
                // or above the city. The city also needs a parent for the chain up to the PQS.
                var city = InParents<PQSCity>(t);
                var pqs = city != null ? InParents<PQS>(city.transform) : null;
                if (city == null || pqs == null || city.transform.parent == null) return false;

                // Compose the offset up to the city's transform.
                for (var link = t; link != city.transform; link = link.parent)
                {
                    if (link == null) return false;
                    local = link.localPosition + link.localRotation
                                               * Vector3.Scale(link.localScale, local);
                }

                // The city's position is rebuilt from its reposition settings instead of being
                // taken from its current transform, which matters while the PQS has not placed it.
                var cityTransform = city.transform;
                Vector3d radialNormal = ((Vector3d)city.repositionRadial).normalized;
                Vector3d position = cityTransform.localPosition;
                // repositionToSphere puts the city at the PQS radius plus the offset along
                // repositionRadial. repositionToSphereSurface is checked second and overrides that
                // with the surface height in the same direction, adding the offset only when
                // AddHeight is set.
                if (city.repositionToSphere)
                    position = radialNormal * (pqs.radius + city.repositionRadiusOffset);
                if (city.repositionToSphereSurface)
                {
                    double height = pqs.GetSurfaceHeight(radialNormal);
                    if (city.repositionToSphereSurfaceAddHeight) height += city.repositionRadiusOffset;
                    position = radialNormal * height;
                }

                // With reorientToSphere, the city's initial up is turned onto its outward
                // direction and then spun by the final angle about up. Otherwise its current local
                // rotation stands.
                Quaternion rotation = city.reorientToSphere
                    ? Quaternion.FromToRotation(city.reorientInitialUp, ((Vector3)position).normalized)
                          * Quaternion.AngleAxis(city.reorientFinalAngle, Vector3.up)
                    : cityTransform.localRotation;
                // The composed offset is scaled by the city's scale, rotated and added to the
                // rebuilt position, which gives the point in the city parent's space.
                Vector3d v = position + (Vector3d)(rotation * Vector3.Scale(cityTransform.localScale, local));

                // Each link between the city and the PQS applies its local transform, which brings
                // v into the PQS's local space.
                for (var link = cityTransform.parent; link != pqs.transform; link = link.parent)
                {
                    if (link == null) return false;   // not under this body's PQS
                    v = (Vector3d)link.localPosition + (Vector3d)(link.localRotation
                                           * Vector3.Scale(link.localScale, (Vector3)v));
                }

                // TransformVector applies rotation and scale but no translation, so world is an
                // offset, and body.position is added to it before reading coordinates. The radius
                // check below compares that offset's length with the PQS radius.
                Vector3d world = pqs.transform.TransformVector(v);
                body.GetLatLonAlt(body.position + world, out lat, out lon, out alt);
                // A point this far from the body's radius is a wild read.
                return Plausible(lat, lon) && !double.IsNaN(alt)
                    && Math.Abs(world.magnitude - pqs.radius) < MaxCityFromSurface;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] spawn point from its PQSCity failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// (0,0) is taken for an unset position.
        /// </summary>
        private static bool Plausible(double lat, double lon)
        {
            // Example: (0.0000005, 0) fails because both values are under 1e-6, while (0, -74.5)
            // passes. A NaN in either value fails.
            return !double.IsNaN(lat) && !double.IsNaN(lon)
                && (Math.Abs(lat) >= 1e-6 || Math.Abs(lon) >= 1e-6);
        }

        private static CommandCameraSite FromHome(CommNetHome home, double altitudeOffset, bool quiet = false)
        {
            // The body comes from the node's private field, then from a CelestialBody among its
            // parents, then from the home body.
            CelestialBody body = Read<CelestialBody>(BodyField, home)
                                 ?? home.GetComponentInParent<CelestialBody>()
                                 ?? FlightGlobals.GetHomeBody();
            if (body == null) return null;

            // A node with no name is keyed as "KSC".
            string node = string.IsNullOrEmpty(home.nodeName) ? "KSC" : home.nodeName;
            // A display name given as a "#" localization key is turned into text, and the node
            // name stands in when that fails.
            string display = Localise(home.displaynodeName, node);

            // The private coordinates are used only when the comm field is set and all three
            // values are boxed doubles. Anything else drops to the transform branch.
            if (Read<object>(CommField, home) != null)
            {
                object lat = LatField != null ? LatField.GetValue(home) : null;
                object lon = LonField != null ? LonField.GetValue(home) : null;
                object alt = AltField != null ? AltField.GetValue(home) : null;
                if (lat is double && lon is double && alt is double)
                {
                    double la = (double)lat, lo = (double)lon, al = (double)alt;
                    return new CommandCameraSite
                    {
                        NodeName = node,
                        DisplayName = display,
                        Body = body,
                        Latitude = la,
                        Longitude = lo,
                        Altitude = OnGround(body, node, la, lo, al, quiet) + altitudeOffset,
                        IsHome = home.isKSC,
                        Source = "commnet-fields",
                        IsCommNetHome = true,
                        StationIsKsc = home.isKSC,
                        StationIsPermanent = home.isPermanent
                    };
                }
            }

            // Fall back to where the node actually sits.
            Transform t = home.nodeTransform != null ? home.nodeTransform : home.transform;
            if (t != null)
            {
                double lat, lon, alt;
                body.GetLatLonAlt(t.position, out lat, out lon, out alt);
                // A transform altitude outside -1000 to 20000, or NaN, is taken as a misread, and
                // the method returns null.
                if (!double.IsNaN(alt) && alt > -1000 && alt < 20000)
                    return new CommandCameraSite
                    {
                        NodeName = node,
                        DisplayName = display,
                        Body = body,
                        Latitude = lat,
                        Longitude = lon,
                        Altitude = OnGround(body, node, lat, lon, alt, quiet) + altitudeOffset,
                        IsHome = home.isKSC,
                        Source = "commnet-transform",
                        IsCommNetHome = true,
                        StationIsKsc = home.isKSC,
                        StationIsPermanent = home.isPermanent
                    };
            }

            return null;
        }

        /// <summary>
        /// The height a station node is stood at, from its stored altitude and the terrain there.
        /// </summary>
        private static double OnGround(CelestialBody body, string node, double lat, double lon,
                                       double alt, bool quiet)
        {
            // terrain stays NaN when there is no PQS controller or TerrainAltitude throws, and
            // StationGroundAltitude receives that NaN.
            double terrain = double.NaN;
            if (body.pqsController != null)
            {
                try { terrain = body.TerrainAltitude(lat, lon); }
                catch (Exception) { }
                // On an ocean body, terrain below sea level counts as 0, as in OnTerrain.
                if (body.ocean && terrain < 0) terrain = 0;
            }

            double stand = CommandCameraMath.StationGroundAltitude(alt, terrain);
            // A gap of more than 1 between the stored and chosen altitude is logged unless quiet
            // is set, which GroundStations does for its listing scan.
            if (!quiet && Math.Abs(stand - alt) > 1.0)
                UnityEngine.Debug.Log(string.Format(
                    "[Kerbcast][CMDCAM] station '{0}' stored altitude {1:F1}m differs from the ground there ({2:F1}m); " +
                    "the lens stands on the ground", node, alt, terrain));
            return stand;
        }

        private static CommandCameraSite OnTerrain(string node, string display, CelestialBody body,
                                     double lat, double lon, double altitudeOffset, string source)
        {
            // A failed terrain read leaves 0, so the site sits at the body's radius plus the
            // offset. Every result is marked IsHome.
            double alt = 0.0;
            try { alt = body.TerrainAltitude(lat, lon); }
            catch (Exception) { }
            if (body.ocean && alt < 0) alt = 0;          // sea floor is not where a station lives

            return new CommandCameraSite
            {
                NodeName = node,
                DisplayName = display,
                Body = body,
                Latitude = lat,
                Longitude = lon,
                Altitude = alt + altitudeOffset,
                IsHome = true,
                Source = source
            };
        }

        /// <summary>
        /// A CommNet station node by name, re-read now.
        /// </summary>
        public static CommandCameraSite ResolveStation(string nodeName, double height)
        {
            // Node names are matched ordinally and case-sensitively. The first match in scan order
            // wins, and FromHome runs with quiet false, so altitude corrections are logged.
            CommNetHome[] homes;
            try { homes = UnityEngine.Object.FindObjectsOfType<CommNetHome>(); }
            catch (Exception e)
            { UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] CommNetHome scan failed: " + e.Message); return null; }

            foreach (CommNetHome h in homes)
                if (h != null && string.Equals(h.nodeName, nodeName, StringComparison.Ordinal))
                    return FromHome(h, height);
            return null;
        }

        /// <summary>
        /// Every CommNet station node, once per node name, with its stand-up height and whether
        /// the game's rules enable it.
        /// </summary>
        public static void GroundStations(List<GroundStation> into)
        {
            // Cleared first, so a failed scan leaves an empty list rather than entries from an
            // earlier call.
            into.Clear();
            CommNetHome[] homes;
            try { homes = UnityEngine.Object.FindObjectsOfType<CommNetHome>(); }
            catch (Exception e)
            { UnityEngine.Debug.LogWarning("[Kerbcast][CMDCAM] CommNetHome scan failed: " + e.Message); return; }
            // The rules are read once, so every station in one listing is judged by the same
            // settings.
            GameStationRules rules = GameStationRules.Now();

            // A duplicate node name keeps only the first node in scan order, even when that one
            // fails to resolve and a later one would have resolved.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (CommNetHome h in homes)
            {
                if (h == null || string.IsNullOrEmpty(h.nodeName)) continue;
                if (!seen.Add(h.nodeName)) continue;

                CommandCameraSite site;
                // An offset of 0 makes the listed altitude the ground stand itself. A node that
                // throws or gives null is left out.
                try { site = FromHome(h, 0.0, quiet: true); }
                catch (Exception) { continue; }
                if (site == null) continue;

                into.Add(new GroundStation {
                    NodeName = site.NodeName, DisplayName = site.DisplayName,
                    Body = site.Body.bodyName, BodyIndex = site.Body.flightGlobalsIndex,
                    Latitude = site.Latitude, Longitude = site.Longitude, Altitude = site.Altitude,
                    Enabled = site.StationEnabled(rules), DisabledReason = site.StationOffReason(rules)
                });
            }
        }

        /// <summary>
        /// Whether this destination counts as an enabled station. Anything but a CommNet node passes.
        /// </summary>
        public bool StationEnabled(GameStationRules rules)
        {
            // Only CommNet nodes are subject to the rules, and they are judged by the KSC and
            // permanent flags copied at resolution.
            return !IsCommNetHome || NetworkMath.StationEnabled(rules.ExtraStationsOn,
                StationIsKsc, StationIsPermanent, rules.OtherLaunchSites);
        }

        /// <summary>Why <see cref="StationEnabled"/> is false — the tooltip line —, else null.</summary>
        public string StationOffReason(GameStationRules rules)
        {
            // Null for every non-CommNet destination, matching StationEnabled's pass for those.
            return IsCommNetHome ? NetworkMath.StationOffReason(rules.ExtraStationsOn,
                StationIsKsc, StationIsPermanent, rules.OtherLaunchSites) : null;
        }

        /// <summary>
        /// A place on a body picked on the map, at the given height above the terrain. No station
        /// behind it.
        /// </summary>
        public static CommandCameraSite ResolveSurface(CelestialBody body, double lat, double lon, double height)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture and five decimals make this match KeyFor's surface key in any
            // locale. Example: body Mun at lat 1.234567, lon 2 gives surface:Mun:1.23457:2.00000,
            // so points that differ only beyond the fifth decimal share a key.
            string node = string.Format(inv, "surface:{0}:{1:F5}:{2:F5}", body.bodyName, lat, lon);
            CommandCameraSite site = OnTerrain(node, body.bodyName, body, lat, lon, height, "surface");
            site.IsHome = false;
            site.IsSurfacePoint = true;
            return site;
        }

        /// <summary>
        /// A vessel the lens pins to, by persistent id.
        /// </summary>
        public static CommandCameraSite ResolveVessel(uint persistentId)
        {
            // Zero is turned away because HasVantage reads it as "no vessel". The first vessel
            // with the id wins.
            if (persistentId == 0 || FlightGlobals.Vessels == null) return null;
            foreach (Vessel v in FlightGlobals.Vessels)
                if (v != null && v.persistentId == persistentId)
                    return FromVessel(v);
            return null;
        }

        private static CommandCameraSite FromVessel(Vessel v)
        {
            // No coordinates are set, because a vessel site's position is read again each frame
            // through TryVantagePosition.
            return new CommandCameraSite
            {
                NodeName = "vessel:" + v.persistentId,
                DisplayName = v.GetDisplayName() ?? v.vesselName,
                Body = v.mainBody,
                Source = "vessel",
                Vantage = v,
                VantagePersistentId = v.persistentId
            };
        }

        /// <summary>
        /// Re-address the lens after a dock or uncouple minted a new vessel.
        /// </summary>
        /// <returns>True when the vantage was followed to a new persistent id.</returns>
        public bool FollowMerge(uint oldPid, uint newPid)
        {
            // MergedPersistentId gives the id this vantage should now follow. An unchanged id
            // means the merge did not touch this vantage.
            uint addressed = CommandCameraMath.MergedPersistentId(VantagePersistentId, oldPid, newPid);
            if (addressed == VantagePersistentId) return false;
            Vessel v;
            // If the vessel at the new id cannot be found, the old address is kept and false is
            // returned.
            if (!FlightGlobals.FindVessel(addressed, out v) || v == null) return false;
            Vantage = v;
            VantagePersistentId = addressed;
            if (v.mainBody != null) Body = v.mainBody;
            return true;
        }

        /// <summary>A vessel by name.</summary>
        public static CommandCameraSite ResolveVessel(string name)
        {
            // Exact name match, and the first vessel in the list wins. Later vessels with the same
            // name are never chosen.
            if (string.IsNullOrEmpty(name) || FlightGlobals.Vessels == null) return null;
            foreach (Vessel v in FlightGlobals.Vessels)
                if (v != null && v.vesselName == name) return FromVessel(v);
            return null;
        }

        /// <summary>
        /// The vantage's world position, re-read this frame. False when the vessel is gone;
        /// <paramref name="source"/> names which branch answered.
        /// </summary>
        public bool TryVantagePosition(double ut, out Vector3d world, out string source)
        {
            world = new Vector3d();
            source = null;
            Vessel v = Vantage;
            if (v == null || v.state == Vessel.State.DEAD || v.mainBody == null) return false;
            // Keeps Body on the vessel's current main body, so StationBody and Body agree after
            // the vessel changes bodies.
            Body = v.mainBody;
            return PicturePass.TryCraftPoint(v, ut, out world, out source);
        }

        public bool TryStationMotion(double ut, out BodyMotion motion)
        {
            motion = default(BodyMotion);
            // The field is read once here, and TryVantagePosition below rejects a missing or dead
            // vessel before v is used.
            Vessel v = Vantage;
            if (HasVantage)
            {
                Vector3d world; string source;
                if (!TryVantagePosition(ut, out world, out source)) return false;
                // A landed or splashed vessel moves with the surface at its present point, and any
                // other vessel follows its orbit. A vessel with neither is refused.
                if (v.LandedOrSplashed) motion = BodyMotion.OnSurface(v.mainBody, world);
                else if (v.orbit != null) motion = BodyMotion.OnOrbit(v.orbit);
                else return false;
                return true;
            }
            if (Body == null) return false;
            // Without a vantage, the fixed site turns with its body at the stored coordinates and
            // altitude, offset included.
            motion = BodyMotion.OnSurface(Body, Body.GetWorldSurfacePosition(Latitude, Longitude, Altitude));
            return true;
        }

        /// <summary>
        /// The vessel's forward, re-read each frame: the up axis of its reference transform.
        /// </summary>
        public bool TryVantageForward(out Vector3d forward)
        {
            forward = new Vector3d();
            Vessel v = Vantage;
            if (v == null || v.state == Vessel.State.DEAD) return false;
            Transform t = v.ReferenceTransform != null ? v.ReferenceTransform : v.transform;
            if (t == null) return false;
            forward = t.up;
            // A transform's up axis is normally unit length, so this test rejects only a
            // degenerate vector such as a zero one.
            return forward.magnitude > 0.5;
        }

        /// <summary>
        /// The site key a roster entry resolves by; null for an unknown kind or a nameless launch site.
        /// </summary>
        public static string KeyFor(CommandVantage vantage)
        {
            if (vantage == null) return null;
            // Keys are built the same way as NodeName in the resolvers, so a roster entry can be
            // matched to a resolved site by string.
            switch (vantage.Kind)
            {
                case CommandVantageKind.Station: return vantage.Name;
                case CommandVantageKind.LaunchSite:
                    // An empty name gives null rather than an empty key.
                    return vantage.Name.Length > 0 ? vantage.Name : null;
                case CommandVantageKind.Vessel:
                    return "vessel:" + vantage.PersistentId;
                case CommandVantageKind.Surface:
                    return string.Format(CultureInfo.InvariantCulture, "surface:{0}:{1:F5}:{2:F5}",
                        vantage.Body, vantage.Latitude, vantage.Longitude);
                default: return null;
            }
        }

        /// <summary>
        /// Whether the vantage a site points at still exists at all.
        /// </summary>
        public static bool VantageExists(uint persistentId)
        {
            if (persistentId == 0) return false;
            Vessel v;
            if (FlightGlobals.FindVessel(persistentId, out v) && v != null && v.state != Vessel.State.DEAD)
                return true;
            // A vessel that is not live is looked for among the saved game's proto vessels,
            // counting only those SubjectTrack.RecordCounts accepts. An unloaded but recorded
            // vessel therefore still exists.
            List<ProtoVessel> protos = HighLogic.CurrentGame?.flightState?.protoVessels;
            if (protos == null) return false;
            for (int i = 0; i < protos.Count; i++)
                if (SubjectTrack.RecordCounts(protos[i]) && protos[i].persistentId == persistentId)
                    return true;
            return false;
        }

        // True while the vantage is outside its body's atmosphere.
        public bool VantageInVacuum
        {
            get
            {
                if (!HasVantage || Vantage == null || Vantage.state == Vessel.State.DEAD) return false;
                CelestialBody mb = Vantage.mainBody;
                // A vessel with no main body counts as in vacuum. Otherwise radius plus altitude
                // gives its distance from the body's center, which is tested against the
                // atmosphere's depth.
                return mb == null || SpaceLens.OutsideAir(
                    mb.Radius + Vantage.altitude, mb.Radius, mb.atmosphere, mb.atmosphereDepth);
            }
        }

        /// <summary>The body the station or the vantage is at.</summary>
        public CelestialBody StationBody
        {
            // With a vantage, this is the live vessel's body, or null once the vessel object is
            // gone. Otherwise it is the stored Body.
            get { return HasVantage ? (Vantage != null ? Vantage.mainBody : null) : Body; }
        }

        public string VantageName
        {
            // Empty rather than null when no vessel object is held.
            get { return Vantage != null ? Vantage.vesselName : ""; }
        }

        #endregion

        #region helpers

        private static string Localise(string text, string fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;
            // Station names may be localization keys.
            if (!text.StartsWith("#", StringComparison.Ordinal)) return text;
            try
            {
                string s = Localizer.Format(text);
                // A result that still starts with "#" means the key was not turned into text, so
                // the fallback is used.
                return string.IsNullOrEmpty(s) || s.StartsWith("#", StringComparison.Ordinal)
                    ? fallback : s;
            }
            catch (Exception) { return fallback; }
        }

        private static T Read<T>(FieldInfo field, object target) where T : class
        {
            if (field == null || target == null) return null;
            // A value of another type gives null through the "as" cast, the same as a missing
            // field.
            try { return field.GetValue(target) as T; }
            catch (Exception) { return null; }
        }

        public override string ToString()
        {
            // Vessel sites print their id and loaded state instead of coordinates, which they do
            // not carry.
            if (!HasVantage)
                return string.Format("node={0} name='{1}' body={2} lat={3:F5} lon={4:F5} alt={5:F1} home={6} source={7}",
                    NodeName, DisplayName, Body != null ? Body.bodyName : null, Latitude, Longitude, Altitude,
                    IsHome, Source);
            return string.Format("node={0} name='{1}' body={2} vessel={3} loaded={4} source={5}",
                NodeName, DisplayName, Body != null ? Body.bodyName : null,
                VantagePersistentId, Vantage != null && Vantage.loaded, Source);
        }

        #endregion
    }
}
