namespace Kerbcast {
/// <summary>
/// A named image quality tier and the (width, height, bitrate) it picks.
/// </summary>
public enum QualityTier { Low, Sd, Hd, FullHd }
}
