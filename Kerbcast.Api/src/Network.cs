namespace Kerbcast.Api
{
    /// <summary>
    /// Optical properties of a lens for <c>ICommand.SetOptics</c>, in arcseconds where
    /// named so. NaN leaves a value to the lens's own optical system.
    /// </summary>
    public sealed class OpticsSettings
    {
        public double ResolutionArcsec { get; set; } = double.NaN;
        public double SeeingArcsec { get; set; } = double.NaN;
        public double SeeingAirmassPower { get; set; } = double.NaN;
        public double BrightnessHold { get; set; } = double.NaN;
        public double DaySkyStrength { get; set; } = double.NaN;
    }

    /// <summary>How a network camera holds a vantage before it switches to another.</summary>
    public sealed class NetworkOptions
    {
        /// <summary>Flight-clock seconds a vantage is held at least.</summary>
        public double MinHoldUt { get; set; } = 10.0;
        /// <summary>Real seconds a vantage is held at least.</summary>
        public double MinHoldRealSeconds { get; set; } = 3.0;
        /// <summary>How much better, in stops, another vantage must be to take over.</summary>
        public double MarginStops { get; set; } = 0.5;
    }

    /// <summary>
    /// One vantage point of a network camera: a ground station by name, a launch site by name
    /// with an offset, a point on a body's surface, or a vessel by persistentId.
    /// </summary>
    public sealed class NetworkVantage
    {
        public SiteKind Kind { get; set; }
        /// <summary>The station's or launch site's name.</summary>
        public string Name { get; set; }
        /// <summary>Metres above the site.</summary>
        public double Height { get; set; }
        /// <summary>Metres from the launch site, along <see cref="Bearing"/> in degrees.</summary>
        public double Distance { get; set; }
        public double Bearing { get; set; }
        /// <summary>For a surface vantage: the body and the point on it, in degrees.</summary>
        public int BodyIndex { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>For a vessel vantage.</summary>
        public uint PersistentId { get; set; }
        /// <summary>What viewers read for this vantage.</summary>
        public string Label { get; set; }
        /// <summary>Used only while no other vantage can see.</summary>
        public bool Fallback { get; set; }
    }

    /// <summary>What <c>ICommand.NetworkStatus</c> says about one vantage.</summary>
    public sealed class NetworkVantageStatus
    {
        public string SiteKey { get; set; }
        public string Label { get; set; }
        public SiteKind SiteKind { get; set; }
        public uint VantagePersistentId { get; set; }
        /// <summary>Whether this vantage is the one the camera shows now.</summary>
        public bool Active { get; set; }
        public bool Fallback { get; set; }
        /// <summary>Its state as a short code, for example "visible" or "occluded".</summary>
        public string State { get; set; }
        public double Score { get; set; }
        /// <summary>The body in the way, or null.</summary>
        public string Occluder { get; set; }
    }

    /// <summary>A network site that is not a vessel.</summary>
    public sealed class GroundStationInfo
    {
        public string NodeName { get; set; }
        public string DisplayName { get; set; }
        public int BodyIndex { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public bool Enabled { get; set; }
        /// <summary>Why the station is off; null while it is enabled.</summary>
        public string DisabledReason { get; set; }
    }

    /// <summary>Whether a point on a body is visible from a network vantage.</summary>
    public sealed class LineOfSightResult
    {
        /// <summary>False when it could not be decided; the rest then mean nothing.</summary>
        public bool Known { get; }
        public bool Visible { get; }
        /// <summary>The body in the way, or null.</summary>
        public string Occluder { get; }
        public bool BelowHorizon { get; }
        public double RangeM { get; }
        /// <summary>The station is switched off.</summary>
        public bool Disabled { get; }
        /// <summary>The smallest angle the vantage resolves there, in radians; NaN when unknown.</summary>
        public double ResolutionRad { get; }

        public LineOfSightResult(bool known, bool visible, string occluder, bool belowHorizon,
            double rangeM, bool disabled, double resolutionRad)
        {
            Known = known;
            Visible = visible;
            Occluder = occluder;
            BelowHorizon = belowHorizon;
            RangeM = rangeM;
            Disabled = disabled;
            ResolutionRad = resolutionRad;
        }
    }

    /// <summary>What a vantage's lens can resolve; <see cref="Known"/> false when it cannot stand.</summary>
    public sealed class VantageResolution
    {
        public bool Known { get; set; }
        public double FovMinDeg { get; set; }
        public int FrameWidthPx { get; set; }
        public int FrameHeightPx { get; set; }
        /// <summary>The angle one pixel spans at the narrowest field of view.</summary>
        public double PixelRad { get; set; }
        public bool OpticsOn { get; set; }
        public double LensArcsec { get; set; }
        public double BestResolutionRad { get; set; }
        public LensSource LensSource { get; set; }
        public int LensLevel { get; set; }
        public string LensName { get; set; }
    }
}
