/*
 * Holds the fields of one aim node with NaN marking a double that was never set, and Invalid
 * checks only the fields the chosen Kind needs, returning the first broken rule as a message or
 * null when the aim can be used.
 */
namespace Kerbcast
{
    // The 'aim' node of the create and retarget wire bodies.
    internal sealed class CommandAimSpec
    {
        public string Kind = "";
        public uint PersistentId;
        public string Body = "";
        /// <summary>
        /// The NaN defaults let Invalid tell a missing element from a real zero, since Finite
        /// rejects NaN.
        /// </summary>
        public double Inclination = double.NaN, Eccentricity = double.NaN, SemiMajorAxis = double.NaN;
        public double Lan = double.NaN, ArgumentOfPeriapsis = double.NaN, MeanAnomalyAtEpoch = double.NaN, Epoch = double.NaN;
        /// <summary>
        /// Altitude has no NaN default, so it starts at 0 and a surface aim passes without one.
        /// </summary>
        public double Latitude = double.NaN, Longitude = double.NaN, Altitude;
        public double Ut = double.NaN;
        public double[] Position;
        public double[] Velocity;
        public double Azimuth = double.NaN, Elevation = double.NaN;
        public uint SubjectPersistentId;
        public double FramingMarginM;
        public bool AllowUncertain;

        // Returns why the aim is invalid, or null.
        public string Invalid()
        {
            // The margin is checked before the kind, so a bad margin is reported even for an
            // unknown kind.
            if (!Finite(FramingMarginM) || FramingMarginM < 0)
            {
                return "framingMarginM must be a finite number, 0 or more";
            }
            // The match is an exact, case-sensitive string compare; any other spelling falls to
            // the default case.
            switch (Kind)
            {
                case "vessel":
                    // A persistentId of 0 counts as absent.
                    if (PersistentId == 0) { return "a vessel aim needs a persistentId"; }
                    break;
                case "orbit":
                    if (Body.Length == 0) { return "an orbit aim needs a body name"; }
                    if (!Finite(Inclination) || !Finite(Eccentricity) || !Finite(SemiMajorAxis)
                        || !Finite(Lan) || !Finite(ArgumentOfPeriapsis) || !Finite(MeanAnomalyAtEpoch) || !Finite(Epoch))
                    { return "an orbit aim needs every element, finite"; }
                    break;
                case "surface":
                    if (Body.Length == 0) { return "a surface aim needs a body name"; }
                    if (!Finite(Latitude) || Latitude < -90 || Latitude > 90) { return "latitude must be within -90..90"; }
                    // Longitude is only required to be finite; unlike latitude, it has no range.
                    if (!Finite(Longitude) || !Finite(Altitude)) { return "longitude and altitude must be finite"; }
                    break;
                case "positionAt":
                    if (Body.Length == 0) { return "a positionAt aim needs a body name"; }
                    if (!Finite(Ut) || !Vec3(Position) || !Vec3(Velocity))
                    { return "a positionAt aim needs a finite ut, position and velocity"; }
                    break;
                case "direction":
                    // Azimuth has no range, only finiteness, while elevation is held to -90..90.
                    if (!Finite(Azimuth)) { return "a direction aim needs a finite azimuth"; }
                    if (!Finite(Elevation) || Elevation < -90 || Elevation > 90) { return "elevation must be within -90..90"; }
                    break;
                default:
                    return "unknown aim kind '" + Kind + "'";
            }
            return null;
        }

        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static bool Vec3(double[] v)
        {
            // A null array, a length other than 3, or any non-finite component fails.
            return v != null && v.Length == 3 && Finite(v[0]) && Finite(v[1]) && Finite(v[2]);
        }
    }
}
