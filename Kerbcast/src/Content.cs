/*
 * Declares plain data holders with no behaviour: a struct of numbers for drawing the station
 * ground, a struct holding a sidecar crash verdict, an action enum, and a class of fixed string
 * codes.
 */
using System.Security.Cryptography;
using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// A default-constructed plan has every field false or zero, so Draw starts false until it is
    /// set.
    /// </summary>
    public struct StationGroundPlan
    {
        public bool Draw;
        public double GroundRadiusM;
        public double HorizonDipDeg;
        public double LowestDeg;
        public double Magnify;
        public double EyeToCentreScale;
        public double SphereRadiusUnits;
    }

    public struct SidecarCrashVerdict
    {
        public bool GaveUp;
        public int Attempt;
        public int MaxAttempts;
        public double RestartDelaySeconds;
    }

    /// <summary>
    /// None is declared first, so a default SidecarAction is None.
    /// </summary>
    public enum SidecarAction { None, Spawn, Kill }

    /// <summary>
    /// Each code is a const, so its value is copied into calling code at compile time and is
    /// matched as a string.
    /// </summary>
    static class SavedNetworkCodes
    {
        public const string NotOwner = "notOwner";
        public const string NotFound = "notFound";
        public const string Stale = "stale";
        public const string NoVantages = "noVantages";
        public const string TooManyVantages = "tooManyVantages";
        public const string BadVantage = "badVantage";
        public const string BadAim = "badAim";
        public const string BadName = "badName";
        public const string BadNumber = "badNumber";
        public const string Full = "full";
        public const string NotRunning = "notRunning";
        public const string WriteFailed = "writeFailed";
    }
}
