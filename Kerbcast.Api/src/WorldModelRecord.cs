/*
 * Holds one record's fields, filled by WorldModelBuilder. Which groups mean anything depends on
 * State and Kinematics, and the Has flags mark the optional groups that were set. Reset restores
 * the values a new instance has, so one instance can be reused for another record.
 */
namespace Kerbcast.Api
{
    /// <summary>
    /// One record of a world model, as the client wrote it.
    /// </summary>
    internal sealed class WorldModelRecord
    {
        /// <summary>
        /// The builder's current scope key when the record was added.
        /// </summary>
        public string Scope;
        public uint PersistentId;
        public CraftFixState State;
        public string Name;
        public string Kind;
        public string RefusalCode;
        public string RefusalText;

        /// <summary>
        /// None for Listed and Refused records. The builder sets Conic, StateVector or Surface for
        /// a positioned craft.
        /// </summary>
        public KinematicsKind Kinematics;
        public int BodyIndex;
        public double ValidFromUt;
        public double ValidUntilUt;

        // Conic.
        public double Inclination;
        public double Eccentricity;
        public double SemiMajorAxis;
        public double Lan;
        public double ArgumentOfPeriapsis;
        public double MeanAnomalyAtEpoch;
        public double Epoch;

        // StateVector.
        public double StateUt;
        public Vec3d Position;
        public Vec3d Velocity;

        // Acceleration: optional, and legal only beside a StateVector.
        public bool HasAcceleration;
        public Vec3d Acceleration;

        // Surface.
        public double Latitude;
        public double Longitude;
        public double Altitude;

        // Uncertainty: optional.
        public bool HasUncertainty;
        public double UncertaintyRadiusM;
        public double RateMps;
        public double AccelMps2;
        public double SpeedCapMps;

        // Attitude: optional. The rotation takes body-frame directions into the
        // inertial frame; the angular velocity is in body axes.
        public bool HasAttitude;
        public double AttitudeUt;
        public Quatd Rotation;
        public Vec3d AngularVelocity;

        /// <summary>Optional; NaN while unknown.</summary>
        public double RadiusM = double.NaN;

        /// <summary>
        /// Fills every field through Reset, so a new record and a reset one always start out the
        /// same.
        /// </summary>
        public WorldModelRecord(string scope, uint persistentId, CraftFixState state)
        {
            Reset(scope, persistentId, state);
        }

        public void Reset(string scope, uint persistentId, CraftFixState state)
        {
            Scope = scope;
            PersistentId = persistentId;
            State = state;
            // Null rather than empty text, so an unset name or refusal stays apart from one set to
            // "".
            Name = Kind = RefusalCode = RefusalText = null;
            Kinematics = KinematicsKind.None;
            BodyIndex = 0;
            ValidFromUt = ValidUntilUt = 0;
            Inclination = Eccentricity = SemiMajorAxis = Lan = ArgumentOfPeriapsis =
                MeanAnomalyAtEpoch = Epoch = 0;
            StateUt = 0;
            // Both vectors are zeroed, and so is Acceleration below, clearing any state left from
            // an earlier record.
            Position = Velocity = new Vec3d();
            HasAcceleration = false;
            Acceleration = new Vec3d();
            Latitude = Longitude = Altitude = 0;
            HasUncertainty = false;
            UncertaintyRadiusM = RateMps = AccelMps2 = SpeedCapMps = 0;
            HasAttitude = false;
            AttitudeUt = 0;
            Rotation = new Quatd();
            AngularVelocity = new Vec3d();
            // Back to NaN, not 0, so a reused record reads as unknown radius, just as a new one
            // does.
            RadiusM = double.NaN;
        }
    }
}
