using UnityEngine;

namespace Kerbcast
{
    /// <summary>
    /// Where a lens comes from. TrackingStation is the zero value, the kind LensChoice.Unknown
    /// reports.
    /// </summary>
    internal enum LensKind
    {
        TrackingStation = 0,
        LaunchSite = 1,
        SpaceLens = 2,
    }

    // What OpticsModel.Assess reads about a site: the lens, its seeing, the air over it, and how
    // high the target and the sun stand.
    internal struct OpticsSite
    {
        public double ResolutionArcsec;
        public double ZenithSeeingArcsec;
        public double SeeingAirmassPower;
        /// <summary>0 without air, which switches off seeing, extinction and daylight.</summary>
        public double AirFactor;
        public double ElevationDeg;
        /// <summary>NaN when there is no sun to stand anywhere.</summary>
        public double SunElevationDeg;
    }

    // OpticsModel.Assess's reading of a site at a range.
    internal struct OpticsReading
    {
        public double ResolutionArcsec;
        public double Airmass;
        public double SeeingArcsec;
        public double BlurArcsec;
        /// <summary>NaN when the range is not usable.</summary>
        public double BlurOnTargetM;
        public double ExtinctionStops;
        public double DaySky;
        public double ClarityStops;
    }

    /// <summary>
    /// One frame of the optics pass, in output pixels. The default is inactive: nothing is blurred.
    /// </summary>
    internal struct OpticsFrame
    {
        public bool Active;
        public double SigmaPx;
        public double BlurFwhmPx;
        public double DiffFwhmPx;
        public double SeeingFwhmPx;
        // The seeing's image wander this frame.
        public float OffsetX;
        public float OffsetY;
        // Scintillation: the brightness factor of a point this frame.
        public float Twinkle;
        // Per-channel transmission of the air.
        public Color Tint;
        public double BrightnessHold;
        public double DaySky;
        public double DaySkyStrength;
        public double PixelRad;
        public double Ramp;
    }

    /// <summary>
    /// How the marker is drawn through the optics: its sprite, size, wander and colour scale. The
    /// default is inactive, which leaves the marker's own dot.
    /// </summary>
    internal struct MarkerOptics
    {
        public bool Active;
        public Texture Texture;
        public float SizePx;
        public float OffsetX;
        public float OffsetY;
        public Color Scale;
    }

    /// <summary>
    /// What ICameraModIntegration.PerFrame is handed each frame. No integration reads anything
    /// from it yet.
    /// </summary>
    internal readonly struct IntegrationFrameState
    {
    }
}
