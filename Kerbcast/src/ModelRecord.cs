/*
 * Holds one craft as a published snapshot stores it: its state and refusal, its kinematics kind
 * with a body index and validity window, orbital elements, a timed state vector with optional
 * acceleration, surface coordinates, and optional uncertainty and attitude. ModelLookup.Of turns a
 * record into the fix readers use.
 */
using Kerbcast.Api;

namespace Kerbcast
{
    /// <summary>One craft as a published snapshot holds it.</summary>
    internal struct ModelRecord
    {
        /// <summary>
        /// ModelLookup.Find maps a craft's id through Snapshot.Resolve before looking the record up
        /// in a scope.
        /// </summary>
        public uint PersistentId;
        /// <summary>
        /// ModelLookup.Of keeps this state as-is only when the caller passes NaN as the UT and it
        /// is Positioned; otherwise ModelRules.StateAt derives it.
        /// </summary>
        public CraftFixState State;
        /// <summary>
        /// Name and Kind may be null; ModelLookup.Of reads a null as an empty string.
        /// </summary>
        public string Name;
        public string Kind;
        public string RefusalCode;
        /// <summary>
        /// Copied into the fix, but cleared when the view is stale.
        /// </summary>
        public string RefusalText;
        public KinematicsKind Kinematics;
        public int BodyIndex;
        public double ValidFromUt;
        public double ValidUntilUt;
        public double Inclination;
        public double Eccentricity;
        public double SemiMajorAxis;
        public double Lan;
        public double ArgumentOfPeriapsis;
        public double MeanAnomalyAtEpoch;
        public double Epoch;
        public double StateUt;
        public Vec3d Position;
        public Vec3d Velocity;
        public bool HasAcceleration;
        public Vec3d Acceleration;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public bool HasUncertainty;
        public double UncertaintyRadiusM;
        public double RateMps;
        public double AccelMps2;
        public double SpeedCapMps;
        public bool HasAttitude;
        public double AttitudeUt;
        public Quatd Rotation;
        public Vec3d AngularVelocity;
        public double RadiusM;
        public int Index;
    }
}
