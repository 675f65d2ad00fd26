namespace Kerbcast {

public static class QualityTiers {
    /// <summary>
    /// Parse a tier name case-insensitively, returning false for unrecognized names.
    /// </summary>
    public static bool TryParse(string s, out QualityTier tier) {
        // Sd is the out value on failure, matching the default tier of Values.
        tier = QualityTier.Sd;
        if (string.IsNullOrWhiteSpace(s)) {
            return false;
        }

        // Trimmed and lowercased, so " FHD " parses to FullHd.
        switch (s.Trim().ToLowerInvariant()) {
            case "low":
                tier = QualityTier.Low;
                return true;

            case "sd":
                tier = QualityTier.Sd;
                return true;

            case "hd":
                tier = QualityTier.Hd;
                return true;

            case "fullhd":
            case "full-hd":
            case "fhd":
                tier = QualityTier.FullHd;
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Default width, height, bitrate (bits/s) for a tier. A zero bitrate means "host default".
    /// </summary>
    public static (int width, int height, int bitrateBps) Values(QualityTier t) {
        switch (t) {
            case QualityTier.Low:
                return (640, 360, 2000000);

            case QualityTier.Hd:
                return (1280, 720, 6000000);

            case QualityTier.FullHd:
                return (1920, 1080, 10000000);

            // Any value outside the named tiers, including casted integers, falls back to Sd.
            default:
                // Sd - the default.
                return (1024, 576, 0);
        }
    }

    /// <summary>
    /// Resolve a tier's defaults against explicit width/height/bitrate overrides.
    /// </summary>
    public static (int width, int height, int bitrateBps) Resolve(QualityTier tier, int? explicitWidth,
        int? explicitHeight, int? explicitBitrateBps) {
        var (w, h, b) = Values(tier);
        // Each override replaces only its own field; e.g. Hd with width 800 gives (800, 720,
        // 6000000).
        return (explicitWidth ?? w, explicitHeight ?? h, explicitBitrateBps ?? b);
    }
}
}
