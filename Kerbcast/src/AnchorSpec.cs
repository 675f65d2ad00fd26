/*
 * Describes scene anchors and their per-frame answers, and converts both to and from JSON. An
 * AnchorSpec is built either by the static factories, which set fields without checking them, or
 * by FromJson from a parsed JSON object, which ends by calling Invalid. Invalid checks the fields
 * that matter for the anchor's kind and, for kinematic anchors, for its motion, and returns null
 * when the anchor is valid. AnchorResult holds one computed answer and writes it as a JSON object
 * whose keys depend on whether the anchor is observed, withheld and shown. AnchorJson supplies the
 * number, vector and string encoding that AppendJson writes with.
 */
using System;
using System.Collections.Generic;

namespace Kerbcast
{
    /// <summary>
    /// A named, typed, machine-readable description of something in the scene that a
    /// page may cite in canonical form: a part, a vessel, a point above a body, a
    /// named direction, an explicit vector, or a body's motion.
    /// </summary>
    public sealed class AnchorSpec
    {
        /// <summary>
        /// MaxBodyLength bounds the trimmed body name of kinematic anchors only; surface anchors
        /// have no body length check.
        /// </summary>
        public const int MaxIdLength = 64;
        public const int MaxBodyLength = 128;

        public string Id = "";
        public AnchorKind Kind;

        /// <summary>persistentId of the craft</summary>
        public uint Vessel;
        /// <summary>persistentId of the part, for AnchorKind.Part</summary>
        public uint Part;
        /// <summary>Metres, in the part's own frame.</summary>
        public double OffsetX, OffsetY, OffsetZ;

        public string Body = "";
        /// <summary>
        /// NaN defaults mean an absent latitude or longitude fails validation for surface anchors
        /// and surface motion, whereas a missing altitude counts as 0.
        /// </summary>
        public double Latitude = double.NaN;
        public double Longitude = double.NaN;
        public double Altitude;

        /// <summary>
        /// A direction anchor uses either a named Direction or, with HasVector set, the vector
        /// fields, never both.
        /// </summary>
        public AnchorDirection Direction;
        public bool HasVector;
        public double VectorX, VectorY, VectorZ;

        /// <summary>Report the subject's orientation too.</summary>
        public bool Orientation;
        /// <summary>Also report whether the anchor is occluded.</summary>
        public bool Occlusion;
        /// <summary>
        /// Must be finite and 0 or more for every kind.
        /// </summary>
        public double MarginM;

        internal bool NeverObserved;

        /// <summary>
        /// How a Kinematic anchor moves.
        /// </summary>
        public AnchorMotion Motion;

        /// <summary>
        /// Invalid checks only that these are finite, that eccentricity is at least 0 and not 1,
        /// and that the semi-major axis has the sign that matches it.
        /// </summary>
        public double Inclination, Eccentricity, SemiMajorAxis;
        public double Lan, ArgumentOfPeriapsis, MeanAnomalyAtEpoch, Epoch;
        /// <summary>State-vector epoch. Conic elements carry `Epoch` for the same meaning.</summary>
        public double Ut;
        public DVec3 Position, Velocity;

        /// <summary>Memoised path.</summary>
        internal bool PathTried, PathOk;
        /// <summary>
        /// Copy resets this and both flags above, so a copied anchor starts with no memoised path.
        /// </summary>
        internal KeplerPath Path;

        /// <summary>Kinematics are the anchor's too: a copy of its own, never the caller's.</summary>
        internal AnchorSpec Copy()
        {
            // MemberwiseClone copies each field as it stands; the path memo is then cleared so the
            // copy works out its own.
            AnchorSpec c = (AnchorSpec)MemberwiseClone();
            c.PathTried = c.PathOk = false;
            c.Path = default(KeplerPath);
            return c;
        }

        /// <summary>
        /// The factories only fill fields; nothing is checked until Invalid, and a null body
        /// becomes the empty string, which Invalid rejects for surface and kinematic anchors.
        /// </summary>
        public static AnchorSpec ForPart(string id, uint vessel, uint part)
        {
            return new AnchorSpec { Id = id, Kind = AnchorKind.Part, Vessel = vessel, Part = part };
        }

        public static AnchorSpec ForVessel(string id, uint vessel)
        {
            return new AnchorSpec { Id = id, Kind = AnchorKind.Vessel, Vessel = vessel };
        }

        public static AnchorSpec ForSurface(string id, string body, double latitude, double longitude, double altitude = 0.0)
        {
            return new AnchorSpec { Id = id, Kind = AnchorKind.Surface, Body = body ?? "", Latitude = latitude, Longitude = longitude, Altitude = altitude };
        }

        public static AnchorSpec ForDirection(string id, AnchorDirection direction, uint vessel = 0)
        {
            return new AnchorSpec { Id = id, Kind = AnchorKind.Direction, Direction = direction, Vessel = vessel };
        }

        public static AnchorSpec ForVector(string id, double x, double y, double z)
        {
            // A vector anchor shares Kind Direction with named directions; HasVector is what tells
            // them apart in Invalid.
            return new AnchorSpec { Id = id, Kind = AnchorKind.Direction, HasVector = true, VectorX = x, VectorY = y, VectorZ = z };
        }

        public static AnchorSpec ForConic(string id, string body, double inclination, double eccentricity, double semiMajorAxis, double lan, double argumentOfPeriapsis, double meanAnomalyAtEpoch, double epoch)
        {
            return new AnchorSpec
            {
                Id = id,
                Kind = AnchorKind.Kinematic,
                Motion = AnchorMotion.Conic,
                Body = body ?? "",
                Inclination = inclination,
                Eccentricity = eccentricity,
                SemiMajorAxis = semiMajorAxis,
                Lan = lan,
                ArgumentOfPeriapsis = argumentOfPeriapsis,
                MeanAnomalyAtEpoch = meanAnomalyAtEpoch,
                Epoch = epoch,
            };
        }

        public static AnchorSpec ForStateVector(string id, string body, double ut, DVec3 position, DVec3 velocity)
        {
            return new AnchorSpec { Id = id, Kind = AnchorKind.Kinematic, Motion = AnchorMotion.StateVector, Body = body ?? "", Ut = ut, Position = position, Velocity = velocity };
        }

        public static AnchorSpec ForSurfaceMotion(string id, string body, double latitude, double longitude, double altitude = 0.0)
        {
            return new AnchorSpec { Id = id, Kind = AnchorKind.Kinematic, Motion = AnchorMotion.Surface, Body = body ?? "", Latitude = latitude, Longitude = longitude, Altitude = altitude };
        }

        /// <summary>Null when valid, otherwise a reason suitable for a JSON error envelope. JSON has no NaN literal, so NaN arrives as null and fails here.</summary>
        public string Invalid()
        {
            // Every kind needs an id of 1 to MaxIdLength (64) characters; the default empty Id
            // fails here, and because this check runs first, every later message can name the id.
            if (string.IsNullOrEmpty(Id) || Id.Length > MaxIdLength)
                return string.Format("anchor id must be 1 to {0} characters", MaxIdLength);

            // MarginM is checked for every kind, not only where occlusion is asked for.
            if (!Finite(MarginM) || MarginM < 0)
                return "anchor " + Id + ": marginM must be a finite number, 0 or more";

            switch (Kind)
            {
                case AnchorKind.Part:
                    if (Part == 0)
                        return "anchor " + Id + ": a part anchor needs the part's persistentId";
                    if (!Finite(OffsetX) || !Finite(OffsetY) || !Finite(OffsetZ))
                        return "anchor " + Id + ": offset must be finite";
                    break;
                case AnchorKind.Vessel:
                    if (Vessel == 0)
                        return "anchor " + Id + ": a vessel anchor needs the craft's persistentId";
                    break;
                case AnchorKind.Surface:
                    // A name of only spaces counts as missing.
                    if (string.IsNullOrEmpty(Body) || Body.Trim().Length == 0)
                        return "anchor " + Id + ": a surface anchor needs a body name";
                    // The bounds are inclusive, so -90 and 90 pass; a NaN latitude, the default,
                    // fails Finite first.
                    if (!Finite(Latitude) || Latitude < -90 || Latitude > 90)
                        return "anchor " + Id + ": latitude must be within -90..90";
                    if (!Finite(Longitude) || !Finite(Altitude))
                        return "anchor " + Id + ": longitude and altitude must be finite";
                    break;
                case AnchorKind.Direction:
                    // This is true when both a named direction and a vector are set, or when
                    // neither is; ForDirection with AnchorDirection.None and no vector fails here.
                    if (HasVector == (Direction != AnchorDirection.None))
                        return "anchor " + Id + ": a direction anchor needs exactly one of a named direction and a vector";
                    // A zero vector has no direction, so it is refused along with non-finite
                    // components.
                    if (HasVector && (!Finite(VectorX) || !Finite(VectorY) || !Finite(VectorZ) || (VectorX == 0 && VectorY == 0 && VectorZ == 0)))
                        return "anchor " + Id + ": the vector must be finite and not zero";
                    break;
                case AnchorKind.Kinematic:
                    // Kinematic anchors return straight from InvalidMotion and skip the final
                    // null.
                    return InvalidMotion();
                default:
                    // Reached for a Kind outside the five handled values.
                    return "anchor " + Id + ": unknown kind";
            }

            return null;
        }

        private string InvalidMotion()
        {
            // The body is trimmed before its length is measured, so a name padded with spaces
            // counts without them.
            if (string.IsNullOrEmpty(Body) || Body.Trim().Length == 0 || Body.Trim().Length > MaxBodyLength)
                return string.Format("anchor {0}: a kinematic anchor needs a body name of 1 to {1} characters", Id, MaxBodyLength);
            switch (Motion)
            {
                case AnchorMotion.Conic:
                    if (!Finite(Inclination) || !Finite(Eccentricity) || !Finite(SemiMajorAxis) ||
                        !Finite(Lan) || !Finite(ArgumentOfPeriapsis) || !Finite(MeanAnomalyAtEpoch) || !Finite(Epoch))
                        return "anchor " + Id + ": the elements must be finite";
                    // Eccentricity of exactly 1, a parabola, is refused, as are negative values.
                    if (Eccentricity < 0 || Eccentricity == 1)
                        return "anchor " + Id + ": eccentricity must be 0 or more and not 1";
                    // An ellipse (e below 1) needs a positive semi-major axis and a hyperbola a
                    // negative one: e 0.2 with 700000 passes, e 1.5 with 700000 fails, and e 1.5
                    // with -700000 passes.
                    if (Eccentricity < 1 ? SemiMajorAxis <= 0 : SemiMajorAxis >= 0)
                        return "anchor " + Id + ": the semi-major axis must be positive for an ellipse and negative for a hyperbola";
                    return null;
                case AnchorMotion.StateVector:
                    if (!Finite(Ut) || !Finite(Position.X) || !Finite(Position.Y) || !Finite(Position.Z) || !Finite(Velocity.X) || !Finite(Velocity.Y) || !Finite(Velocity.Z))
                        return "anchor " + Id + ": the state must be finite";
                    // A zero position is the body's centre and is refused.
                    if (Position.X == 0 && Position.Y == 0 && Position.Z == 0)
                        return "anchor " + Id + ": the position must not be the body's centre";
                    return null;
                case AnchorMotion.Surface:
                    if (!Finite(Latitude) || Latitude < -90 || Latitude > 90)
                        return "anchor " + Id + ": latitude must be within -90..90";
                    if (!Finite(Longitude) || !Finite(Altitude))
                        return "anchor " + Id + ": longitude and altitude must be finite";
                    return null;
                default:
                    // Reached when Motion holds none of the three handled values.
                    return "anchor " + Id + ": a kinematic anchor needs its kinematics";
            }
        }

        /// <summary>
        /// The wire format a plugin or peer sends:
        /// kind, vessel, part, body, latitude, longitude, altitude, offset, direction,
        /// vector, orientation, occlusion, marginM, kinematics, each but id omitted when absent.
        /// </summary>
        internal static AnchorSpec FromJson(Dictionary<string, object> o, out string why)
        {
            why = null;
            if (o == null)
            {
                why = "anchor is not an object";
                return null;
            }

            // Fields are filled in wire order, but nothing is judged until Invalid at the end; a
            // missing id reads as "" and fails there.
            var a = new AnchorSpec { Id = Str(o, "id") };
            // Kind names are matched exactly and case-sensitively; a missing kind reads as "" and
            // is rejected here.
            switch (Str(o, "kind"))
            {
                case "part": a.Kind = AnchorKind.Part; break;
                case "vessel": a.Kind = AnchorKind.Vessel; break;
                case "surface": a.Kind = AnchorKind.Surface; break;
                case "direction": a.Kind = AnchorKind.Direction; break;
                case "kinematic": a.Kind = AnchorKind.Kinematic; break;
                default: why = "anchor " + a.Id + ": unknown kind '" + Str(o, "kind") + "'"; return null;
            }
            // U32 turns a missing, negative, fractional or too-large id into 0, which Invalid then
            // refuses for part and vessel anchors.
            a.Vessel = U32(o, "vessel");
            a.Part = U32(o, "part");

            object oj;
            // An absent or JSON null offset keeps 0, 0, 0; any other value must be an array of
            // exactly three numbers.
            if (o.TryGetValue("offset", out oj) && oj != null && !Vec3(oj, out a.OffsetX, out a.OffsetY, out a.OffsetZ))
            {
                why = "anchor " + a.Id + ": offset must be 3 numbers";
                return null;
            }

            a.Body = Str(o, "body");
            // Absent coordinates stay NaN so that Invalid can tell them apart from zero.
            a.Latitude = Num(o, "latitude", Double.NaN);
            a.Longitude = Num(o, "longitude", Double.NaN);
            a.Altitude = Num(o, "altitude", 0);

            string direction = Str(o, "direction");
            // An empty or missing direction means none; any other string must be a known wire
            // name.
            if (direction.Length > 0)
            {
                a.Direction = DirectionFromWire(direction);
                if (a.Direction == AnchorDirection.None)
                {
                    why = "anchor " + a.Id + ": unknown direction '" + direction + "'";
                    return null;
                }
            }
            // A present, non-null vector sets HasVector, so if a direction is also given, Invalid
            // rejects the anchor.
            if (o.TryGetValue("vector", out oj) && oj != null)
            {
                if (!Vec3(oj, out a.VectorX, out a.VectorY, out a.VectorZ))
                {
                    why = "anchor " + a.Id + ": vector must be 3 numbers";
                    return null;
                }
                a.HasVector = true;
            }

            a.Orientation = Bool(o, "orientation");
            a.Occlusion = Bool(o, "occlusion");
            // A missing marginM reads as 0, and so does any non-number, since Num falls back for
            // every value that is not a double.
            a.MarginM = Num(o, "marginM", 0);

            object om;
            if (o.TryGetValue("kinematics", out om) && om != null)
            {
                // Kinematics on any other kind are rejected, not ignored.
                if (a.Kind != AnchorKind.Kinematic)
                {
                    why = "anchor " + a.Id + ": kinematics belong on a kinematic anchor only";
                    return null;
                }
                var m = om as Dictionary<string, object>;
                if (m == null)
                {
                    why = "anchor " + a.Id + ": kinematics must be an object";
                    return null;
                }
                // MotionFromJson overwrites Body, latitude, longitude and altitude with values
                // from the kinematics object, so top-level values for these are not used once
                // kinematics are present.
                if (!MotionFromJson(a, m, out why))
                    return null;
            }

            // Every parsed anchor ends with the same check as one built locally.
            why = a.Invalid();
            return why == null ? a : null;
        }

        private static bool MotionFromJson(AnchorSpec a, Dictionary<string, object> m, out string why)
        {
            why = null;
            switch (Str(m, "kind"))
            {
                case "conic": a.Motion = AnchorMotion.Conic; break;
                case "stateVector": a.Motion = AnchorMotion.StateVector; break;
                case "surface": a.Motion = AnchorMotion.Surface; break;
                default: why = "anchor " + a.Id + ": unknown kinematics '" + Str(m, "kind") + "'"; return false;
            }
            // All element fields are read whatever the motion kind; those the kind does not use
            // stay NaN and InvalidMotion does not check them.
            a.Body = Str(m, "body");
            a.Inclination = Num(m, "inclination", Double.NaN);
            a.Eccentricity = Num(m, "eccentricity", Double.NaN);
            a.SemiMajorAxis = Num(m, "semiMajorAxis", Double.NaN);
            a.Lan = Num(m, "lan", Double.NaN);
            a.ArgumentOfPeriapsis = Num(m, "argumentOfPeriapsis", Double.NaN);
            a.MeanAnomalyAtEpoch = Num(m, "meanAnomalyAtEpoch", Double.NaN);
            a.Epoch = Num(m, "epoch", Double.NaN);
            a.Ut = Num(m, "ut", Double.NaN);
            a.Latitude = Num(m, "latitude", Double.NaN);
            a.Longitude = Num(m, "longitude", Double.NaN);
            a.Altitude = Num(m, "altitude", 0);
            object p;
            if (a.Motion == AnchorMotion.StateVector)
            {
                double px, py, pz, vx, vy, vz;
                // Both keys must be present and each must hold an array of three numbers; the
                // chain stops at the first failure.
                if (!m.TryGetValue("position", out p) || !Vec3(p, out px, out py, out pz) || !m.TryGetValue("velocity", out p) || !Vec3(p, out vx, out vy, out vz))
                {
                    why = "anchor " + a.Id + ": a state vector needs position and velocity, 3 numbers each";
                    return false;
                }
                a.Position = new DVec3(px, py, pz);
                a.Velocity = new DVec3(vx, vy, vz);
            }
            return true;
        }

        internal static AnchorDirection DirectionFromWire(string s)
        {
            // Wire names are camelCase and matched exactly; anything else maps to None, which
            // FromJson reports as an unknown direction.
            switch (s)
            {
                case "prograde": return AnchorDirection.Prograde;
                case "retrograde": return AnchorDirection.Retrograde;
                case "normal": return AnchorDirection.Normal;
                case "antinormal": return AnchorDirection.Antinormal;
                case "radialIn": return AnchorDirection.RadialIn;
                case "radialOut": return AnchorDirection.RadialOut;
                case "maneuver": return AnchorDirection.Maneuver;
                case "sun": return AnchorDirection.Sun;
                case "target": return AnchorDirection.Target;
                case "targetRelativeVelocity": return AnchorDirection.TargetRelativeVelocity;
                default: return AnchorDirection.None;
            }
        }

        private static bool Finite(double v) { return !Double.IsNaN(v) && !Double.IsInfinity(v); }

        private static bool Vec3(object v, out double x, out double y, out double z)
        {
            x = y = z = 0;
            var l = v as List<object>;
            // Only a list of exactly three doubles is accepted; on failure the outputs are left at
            // 0.
            if (l == null || l.Count != 3 || !(l[0] is double) || !(l[1] is double) || !(l[2] is double))
                return false;
            x = (double)l[0]; y = (double)l[1]; z = (double)l[2];
            return true;
        }

        private static string Str(Dictionary<string, object> o, string key)
        {
            // Missing keys and non-string values both give "", never null.
            object v; return o.TryGetValue(key, out v) && v is string ? (string)v : "";
        }

        internal static double Num(Dictionary<string, object> o, string key, double fallback)
        {
            // Missing keys, JSON null and any non-number value all give the fallback.
            object v; return o.TryGetValue(key, out v) && v is double ? (double)v : fallback;
        }

        internal static bool Bool(Dictionary<string, object> o, string key)
        {
            // Only a JSON true gives true; missing, null or non-boolean values give false.
            object v; return o.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        internal static uint U32(Dictionary<string, object> o, string key)
        {
            double d = Num(o, key, 0);
            // Accepts whole numbers from 0 to UInt32.MaxValue: 42 gives 42, while 42.5, -1 and 5e9
            // all give 0.
            return d >= 0 && d <= UInt32.MaxValue && d == Math.Floor(d) ? (uint)d : 0u;
        }
    }

    /// <summary>
    /// One anchor's answer for one frame: where the subject projects, whether the
    /// rider can show a labelled mark at that position, and — when the subject has
    /// an orientation and was asked for one — the axes.
    /// </summary>
    internal struct AnchorResult
    {
        public string Id;
        public string Owner;       // empty for a local anchor

        public double X, Y;        // normalised => the rider's x, y in its frame
        public bool InFrame;       // in front of the camera and within the field of view; X/Y meaningful
        public bool Behind;        // the subject is behind the camera
        public double DistanceM;   // NaN when there is no subject
        public double ApparentRadiusPx;
        public double AngleOffAxisDeg;

        public bool HasOrientation;
        public DVec3 Forward;      // unit, world-space
        public DVec3 Up;

        public bool HasOcclusion;
        public bool Occluded;

        /// <summary>
        /// When set, ShowsPosition requires an in-frame subject whose occlusion was tested and
        /// found clear, and AppendJson leaves out behind, distance and angle.
        /// </summary>
        public bool Observed;

        /// <summary>
        /// Overrides Observed in ShowsPosition, where the mark shows exactly when the subject is in
        /// frame; it also hides behind, distance and angle.
        /// </summary>
        public bool PoseWithheld;

        /// <summary>
        /// Whether the labelled mark may be drawn here.
        /// </summary>
        public bool ShowsPosition
        {
            get
            {
                if (PoseWithheld)
                    return InFrame;
                // An unobserved anchor always shows, even out of frame, while an observed one must
                // be in frame with occlusion tested and clear: Observed, InFrame and HasOcclusion
                // true with Occluded false gives true, and Occluded true gives false.
                return !Observed || (InFrame && HasOcclusion && !Occluded);
            }
        }

        public void AppendJson(System.Text.StringBuilder sb)
        {
            // ShowsPosition is read once and controls x, y, apparentRadiusPx and the axes
            // together.
            bool show = ShowsPosition;
            sb.Append("{\"id\":");
            AnchorJson.AppendString(sb, Id);
            sb.Append(",\"owner\":");
            AnchorJson.AppendString(sb, Owner);
            // observed is written only when true.
            if (Observed)
                sb.Append(",\"observed\":true");
            if (show)
                sb.Append(",\"x\":").Append(AnchorJson.Num(X)).Append(",\"y\":").Append(AnchorJson.Num(Y));
            // id, owner and inFrame are written for every result.
            sb.Append(",\"inFrame\":").Append(InFrame ? "true" : "false");
            // Behind, distance and off-axis angle are written only for an anchor that is neither
            // observed nor withheld: an observed anchor that is in frame and occluded writes just
            // id, owner, observed, inFrame and occluded.
            bool revealsWhere = !Observed && !PoseWithheld;
            if (revealsWhere)
            {
                sb.Append(",\"behind\":").Append(Behind ? "true" : "false");
                // A NaN distance, meaning there is no subject, leaves the key out rather than
                // writing 0.
                if (!Double.IsNaN(DistanceM))
                    sb.Append(",\"distanceM\":").Append(AnchorJson.Num(DistanceM));
            }
            if (show)
                sb.Append(",\"apparentRadiusPx\":").Append(AnchorJson.Num(ApparentRadiusPx));
            if (revealsWhere)
                sb.Append(",\"angleOffAxis\":").Append(AnchorJson.Num(AngleOffAxisDeg));
            // The axes need both an orientation and a shown position.
            if (HasOrientation && show)
            {
                sb.Append(",\"forward\":");
                AnchorJson.AppendVec(sb, Forward);
                sb.Append(",\"up\":");
                AnchorJson.AppendVec(sb, Up);
            }
            if (HasOcclusion)
                sb.Append(",\"occluded\":").Append(Occluded ? "true" : "false");
            sb.Append('}');
        }
    }

    internal static class AnchorJson
    {
        public static string Num(double v)
        {
            // JSON has no literal for NaN or infinity, so these are written as 0.
            if (Double.IsNaN(v) || Double.IsInfinity(v))
                return "0";
            // Rounds to four decimals and drops trailing zeros using the invariant culture, so the
            // decimal separator is always a point: 1.23456 gives "1.2346" and 2.0 gives "2".
            return Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static void AppendVec(System.Text.StringBuilder sb, DVec3 v)
        {
            sb.Append('[').Append(Num(v.X)).Append(',').Append(Num(v.Y)).Append(',').Append(Num(v.Z)).Append(']');
        }

        public static void AppendString(System.Text.StringBuilder sb, string s)
        {
            sb.Append('"');
            // A null string is written as "".
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
