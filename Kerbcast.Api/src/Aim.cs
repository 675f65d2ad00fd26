/*
 * Describes one camera target of five kinds, built only through the static factories. Each factory
 * passes just the fields its kind uses, by name, into the single private constructor, and
 * everything else stays at zero or default. A caller reads Kind first to know which of the other
 * properties mean anything. ToString picks its text by Kind.
 */
namespace Kerbcast.Api
{
    /// <summary>
    /// Where a client asked a camera to point: a vessel, an orbit, a point on
    /// a surface, a state vector at a time, or a direction.
    /// </summary>
    public sealed class Aim
    {
        /// <summary>
        /// Decides which of the other properties carry values. Those its kind does not use are left
        /// at 0 or default(Vec3d) by the factories.
        /// </summary>
        public AimKind Kind { get; }

        /// <summary>Zero where the target is not a vessel by persistentId.</summary>
        public uint SubjectPersistentId { get; }

        /// <summary>
        /// Vessel and Direction aims always store -1 here. The other factories store whatever index
        /// the caller passes, without checking it.
        /// </summary>
        public int BodyIndex { get; }

        /// <summary>The margin kept between the subject and the frame's edge, in metres; 0 by default.</summary>
        public double FramingMarginM { get; }

        /// <summary>Whether the aim may name a subject that is not yet certain.</summary>
        public bool AllowUncertain { get; }

        public double Inclination { get; }

        public double Eccentricity { get; }

        /// <summary>Metres.</summary>
        public double SemiMajorAxis { get; }

        public double Lan { get; }

        public double ArgumentOfPeriapsis { get; }

        public double MeanAnomalyAtEpoch { get; }

        /// <summary>The flight clock's, like every UT here.</summary>
        public double Epoch { get; }

        public double Latitude { get; }

        public double Longitude { get; }

        /// <summary>Metres.</summary>
        public double Altitude { get; }

        public double Ut { get; }

        public Vec3d Position { get; }

        public Vec3d Velocity { get; }

        public double Azimuth { get; }

        public double Elevation { get; }

        /// <summary>
        /// Every optional parameter defaults to 0 or default, so each factory names only its own
        /// kind's fields, and a new kind's fields can be added here without touching the other
        /// factories.
        /// </summary>
        private Aim(AimKind kind, uint subject, int body, double margin, bool allowUncertain,
            double inc = 0, double e = 0, double sma = 0, double lan = 0,
            double argPe = 0, double mna = 0, double epoch = 0,
            double lat = 0, double lon = 0, double alt = 0, double ut = 0,
            Vec3d position = default(Vec3d), Vec3d velocity = default(Vec3d),
            double azimuth = 0, double elevation = 0)
        {
            Kind = kind;
            SubjectPersistentId = subject;
            BodyIndex = body;
            FramingMarginM = margin;
            AllowUncertain = allowUncertain;
            Inclination = inc;
            Eccentricity = e;
            SemiMajorAxis = sma;
            Lan = lan;
            ArgumentOfPeriapsis = argPe;
            MeanAnomalyAtEpoch = mna;
            Epoch = epoch;
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Ut = ut;
            Position = position;
            Velocity = velocity;
            Azimuth = azimuth;
            Elevation = elevation;
        }

        public static Aim Vessel(uint persistentId, double framingMarginM = 0,
            bool allowUncertain = false)
        {
            // Only the id, margin and flag are set. The body is -1 and every orbital, surface,
            // state and direction field stays zero.
            return new Aim(AimKind.Vessel, persistentId, -1, framingMarginM, allowUncertain);
        }

        public static Aim Orbit(int bodyIndex, double inclination, double eccentricity,
            double semiMajorAxis, double lan, double argumentOfPeriapsis,
            double meanAnomalyAtEpoch, double epoch,
            uint subjectPersistentId = 0, double framingMarginM = 0,
            bool allowUncertain = false)
        {
            // subjectPersistentId defaults to 0, which by that property's own summary means no
            // vessel is named by persistentId.
            return new Aim(AimKind.Orbit, subjectPersistentId, bodyIndex, framingMarginM, allowUncertain,
                inc: inclination, e: eccentricity, sma: semiMajorAxis, lan: lan,
                argPe: argumentOfPeriapsis, mna: meanAnomalyAtEpoch, epoch: epoch);
        }

        public static Aim Surface(int bodyIndex, double latitude, double longitude,
            double altitude, double framingMarginM = 0)
        {
            // Always passes subject 0 and AllowUncertain false, so a surface aim can never set
            // either one.
            return new Aim(AimKind.Surface, 0, bodyIndex, framingMarginM, false,
                lat: latitude, lon: longitude, alt: altitude);
        }

        public static Aim PositionAt(int bodyIndex, double ut, Vec3d position, Vec3d velocity,
            uint subjectPersistentId = 0, double framingMarginM = 0,
            bool allowUncertain = false)
        {
            return new Aim(AimKind.PositionAt, subjectPersistentId, bodyIndex, framingMarginM, allowUncertain,
                ut: ut, position: position, velocity: velocity);
        }

        public static Aim Direction(double azimuth, double elevation, double framingMarginM = 0)
        {
            // Body -1, subject 0 and AllowUncertain false are fixed here. Only the two angles and
            // the margin come from the caller.
            return new Aim(AimKind.Direction, 0, -1, framingMarginM, false,
                azimuth: azimuth, elevation: elevation);
        }

        public override string ToString()
        {
            // The Orbit text shows only body, sma and e. Aim.Vessel(42, allowUncertain: true)
            // prints "Vessel(42, allowUncertain)", and Aim.Vessel(42) prints "Vessel(42)".
            switch (Kind)
            {
            case AimKind.Vessel:
                return AllowUncertain
                    ? string.Format("Vessel({0}, allowUncertain)", SubjectPersistentId)
                    : string.Format("Vessel({0})", SubjectPersistentId);
            case AimKind.Orbit:
                return string.Format("Orbit(body {0}, sma {1}, e {2})",
                    BodyIndex, SemiMajorAxis, Eccentricity);
            case AimKind.Surface:
                return string.Format("Surface(body {0}, {1}, {2}, {3})",
                    BodyIndex, Latitude, Longitude, Altitude);
            case AimKind.PositionAt:
                return string.Format("PositionAt(body {0}, ut {1})", BodyIndex, Ut);
            // Reached by Direction and by any Kind value not matched above, printing only Azimuth
            // and Elevation.
            default:
                return string.Format("Direction({0}, {1})", Azimuth, Elevation);
            }
        }
    }
}
