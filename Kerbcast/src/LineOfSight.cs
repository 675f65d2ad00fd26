namespace Kerbcast
{
    // Whether a point is seen from a vantage. Known false: it could not be decided, and the rest
    // mean nothing. The station's own body in the way is BelowHorizon, any other blocker is
    // named as Occluder; at most one of the two is set.
    internal struct LineOfSightAnswer
    {
        public bool Known;
        public bool Visible;
        public string Occluder;
        public bool BelowHorizon;
        public double RangeM;

        // The station is switched off by the game's rules; nothing was scanned.
        public bool Disabled;

        // The smallest angle the vantage's lens resolves there; NaN until the lens is read.
        public double ResolutionRad;
    }

    // The sight-line arithmetic of the line-of-sight query and the occlusion test: no Unity
    // objects, no I/O.
    internal static class LineOfSightMath
    {
        public static LineOfSightAnswer Unknown
        {
            get
            {
                return new LineOfSightAnswer { RangeM = double.NaN, ResolutionRad = double.NaN };
            }
        }

        // A station the rules switch off sees nothing; the range is still told.
        public static LineOfSightAnswer SwitchedOff(DVec3 station, DVec3 target)
        {
            return new LineOfSightAnswer
            {
                Known = true,
                Disabled = true,
                RangeM = (target - station).Magnitude,
                ResolutionRad = double.NaN,
            };
        }

        // The answer from the scan's first blocker (null when none). The body the station stands
        // on blocking means the point is under the station's horizon, as a network gates it.
        public static LineOfSightAnswer Answer(DVec3 station, DVec3 target, string occluder,
            string standsOn)
        {
            bool below = occluder != null && occluder == standsOn;
            return new LineOfSightAnswer
            {
                Known = true,
                Visible = occluder == null,
                Occluder = below ? null : occluder,
                BelowHorizon = below,
                RangeM = (target - station).Magnitude,
                ResolutionRad = double.NaN,
            };
        }

        // Whether a site's horizon mask hides the target. The mask was built around the body as
        // it stands now, so both ends are carried into the body-fixed frame of now and made
        // relative to its current centre before the mask is asked. `north` is the body's pole in
        // the mask's frame.
        public static bool SkylineBlocks(HorizonMask mask, DVec3 station, DVec3 target,
            DVec3 centreAtT, DVec3 centreNow, DVec3 spin, double dt, DVec3 north, double targetRadius)
        {
            DVec3 relStation = CommandCameraMath.ToBodyFrameNow(station, centreAtT, centreNow, spin, dt) - centreNow;
            DVec3 relTarget = CommandCameraMath.ToBodyFrameNow(target, centreAtT, centreNow, spin, dt) - centreNow;
            return mask.Blocks(relStation, relTarget, north, targetRadius);
        }
    }
}
