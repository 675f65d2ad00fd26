using System;

namespace Kerbcast
{
    /// <summary>
    /// What an uplinked command asks a camera to point at: a vessel, an orbit, a point on a body's
    /// surface, a predicted position or a plain direction, plus an optional subject to keep in frame
    /// and the margin reserved around it.
    /// </summary>
    public sealed class CommandAim
    {
        public CommandAimKind Kind { get; }

        /// <summary>The target vessel's persistentId, for a Vessel aim.</summary>
        public uint PersistentId { get; }

        /// <summary>The body an Orbit is taken around, or the body a Surface point is fixed to.</summary>
        public string Body { get; }

        /// <summary>Orbit. The six elements and the epoch they are taken at.</summary>
        public double Inclination { get; }
        public double Eccentricity { get; }
        public double SemiMajorAxis { get; }
        public double Lan { get; }
        public double ArgumentOfPeriapsis { get; }
        public double MeanAnomalyAtEpoch { get; }
        public double Epoch { get; }

        /// <summary>Surface. A point fixed to the body: latitude, longitude and altitude.</summary>
        public double Latitude { get; }
        public double Longitude { get; }
        public double Altitude { get; }

        /// <summary>PositionAt. A point on a prediction: the body-relative position and velocity at
        /// this UT.</summary>
        public double Ut { get; }
        public Vector3d BodyRelativePosition { get; }
        public Vector3d BodyRelativeVelocity { get; }

        /// <summary>Direction. The kind with no body at all: azimuth and elevation in degrees.</summary>
        public double Azimuth { get; }
        public double Elevation { get; }

        /// <summary>The object to show, by persistentId, beside what the command points at, and the
        /// margin reserved around it. 0 asks for the pointing alone.</summary>
        public uint Subject { get; }
        public double FramingMarginM { get; }

        /// <summary>
        /// Whether an uncertain position of the subject may be accepted. Default false.
        /// </summary>
        public bool AllowUncertain {
            get;
        }

        /// <summary>The vessel the command is about: the target of a Vessel aim, otherwise the
        /// Subject.</summary>
        public uint SubjectPersistentId => Kind == CommandAimKind.Vessel ? PersistentId : Subject;

        /// <summary>
        /// Every field not named by the calling factory keeps its zero default, so a Surface aim
        /// carries zero orbital elements and a Direction aim an empty Body; SameAs compares those
        /// zeros too.
        /// </summary>
        CommandAim(CommandAimKind kind, double margin,
                   uint pid = 0, string body = null, double inc = 0, double e = 0, double sma = 0,
                   double lan = 0, double argPe = 0, double mEp = 0, double epoch = 0,
                   double lat = 0, double lon = 0, double alt = 0,
                   double ut = 0, Vector3d pos = default, Vector3d vel = default,
                   double az = 0, double el = 0, uint subject = 0, bool allowUncertain = false)
        {
            Kind = kind;
            FramingMarginM = margin;
            PersistentId = pid;
            // A null body is stored as the empty string so SameAs can compare Body with == and
            // ToString never prints null.
            Body = body ?? "";
            Inclination = inc;
            Eccentricity = e;
            SemiMajorAxis = sma;
            Lan = lan;
            ArgumentOfPeriapsis = argPe;
            MeanAnomalyAtEpoch = mEp;
            Epoch = epoch;
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Ut = ut;
            BodyRelativePosition = pos;
            BodyRelativeVelocity = vel;
            Azimuth = az;
            Elevation = el;
            Subject = subject;
            AllowUncertain = allowUncertain;
        }

        /// <summary>
        /// Subject stays 0 here because a Vessel aim's subject is its own target;
        /// SubjectPersistentId returns PersistentId for this kind.
        /// </summary>
        public static CommandAim Vessel(uint persistentId, double framingMarginM = 0)
            => new CommandAim(CommandAimKind.Vessel, framingMarginM, pid: persistentId);

        /// <summary>The same with <paramref name="allowUncertain"/> set.</summary>
        public static CommandAim Vessel(uint persistentId, double framingMarginM, bool allowUncertain)
            => new CommandAim(CommandAimKind.Vessel, framingMarginM, pid: persistentId, allowUncertain: allowUncertain);

        public static CommandAim Orbit(string body, double inc, double e, double sma, double lan, double argPe,
                                       double meanAnomalyAtEpoch, double epoch, uint subject = 0, double framingMarginM = 0)
            => new CommandAim(CommandAimKind.Orbit, framingMarginM, body: body, inc: inc, e: e, sma: sma,
                              lan: lan, argPe: argPe, mEp: meanAnomalyAtEpoch, epoch: epoch, subject: subject);

        /// <summary>
        /// Surface and Direction take no subject, so their SubjectPersistentId is always 0 and
        /// AllowUncertain always false.
        /// </summary>
        public static CommandAim Surface(string body, double lat, double lon, double alt, double framingMarginM = 0)
            => new CommandAim(CommandAimKind.Surface, framingMarginM, body: body, lat: lat, lon: lon, alt: alt);

        public static CommandAim PositionAt(string body, double ut, Vector3d bodyRelativePos, Vector3d bodyRelativeVel,
                                            uint subject = 0, double framingMarginM = 0)
            => new CommandAim(CommandAimKind.PositionAt, framingMarginM,
                              body: body, ut: ut, pos: bodyRelativePos, vel: bodyRelativeVel, subject: subject);

        /// <summary>
        /// Direction sets no Body; it is the only kind whose Body is always empty.
        /// </summary>
        public static CommandAim Direction(double azimuth, double elevation, double framingMarginM = 0)
            => new CommandAim(CommandAimKind.Direction, framingMarginM, az: azimuth, el: elevation);

        /// <summary>
        /// Doubles are compared with Equals rather than ==, so two NaN fields count as the same and
        /// a NaN element does not make every comparison differ; there is no tolerance, so 0.1 and
        /// 0.1000000001 differ.
        /// </summary>
        internal static bool SameAs(CommandAim a, CommandAim b)
        {
            // Both null counts as the same; exactly one null does not.
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.Kind == b.Kind && a.PersistentId == b.PersistentId && a.Body == b.Body
                && a.Inclination.Equals(b.Inclination) && a.Eccentricity.Equals(b.Eccentricity)
                && a.SemiMajorAxis.Equals(b.SemiMajorAxis) && a.Lan.Equals(b.Lan) && a.ArgumentOfPeriapsis.Equals(b.ArgumentOfPeriapsis)
                && a.MeanAnomalyAtEpoch.Equals(b.MeanAnomalyAtEpoch) && a.Epoch.Equals(b.Epoch)
                && a.Latitude.Equals(b.Latitude) && a.Longitude.Equals(b.Longitude) && a.Altitude.Equals(b.Altitude)
                && a.Ut.Equals(b.Ut) && a.BodyRelativePosition.Equals(b.BodyRelativePosition)
                && a.BodyRelativeVelocity.Equals(b.BodyRelativeVelocity)
                && a.Azimuth.Equals(b.Azimuth) && a.Elevation.Equals(b.Elevation)
                && a.Subject == b.Subject && a.FramingMarginM.Equals(b.FramingMarginM)
                && a.AllowUncertain == b.AllowUncertain;
        }

        public override string ToString()
        {
            // Zero subject and zero margin are left out, so Vessel(42) prints as "Vessel(42)" and
            // Vessel(42, 150) as "Vessel(42 margin=150m)".
            string extra = (Subject != 0 ? $" subject={Subject}" : "")
                         + (FramingMarginM != 0 ? $" margin={FramingMarginM:F0}m" : "")
                         + (AllowUncertain ? " allowUncertain" : "");
            switch (Kind)
            {
                case CommandAimKind.Vessel:  return $"Vessel({PersistentId}{extra})";
                case CommandAimKind.Orbit:   return $"Orbit({Body} sma={SemiMajorAxis:F0} e={Eccentricity:F4} inc={Inclination:F2}{extra})";
                case CommandAimKind.Surface: return $"Surface({Body} {Latitude:F4},{Longitude:F4} alt={Altitude:F0}{extra})";
                case CommandAimKind.Direction: return $"Direction(az={Azimuth:F1} el={Elevation:F1}{extra})";
                // Any kind not named above, including PositionAt, falls through to this form.
                default:                     return $"PositionAt({Body} ut={Ut:F2}{extra})";
            }
        }
    }
}
