/*
 * Declares vessel-related enums: a craft's fix state stored as a byte, camera kinds, tracking
 * modes, identity change kinds and site kinds. In each enum the first member is 0.
 */
namespace Kerbcast.Api
{
    public enum CraftFixState : byte
    {
        Unknown = 0,
        Refused,
        Positioned,
        Listed,
    }

    public enum CameraKind
    {
        Part = 0,
        Kerbal,
        Command,
    }

    public enum TrackMode
    {
        None = 0,
        ActiveVessel,
        Target,
    }

    public enum IdentityChange
    {
        Merge = 0,
        Split,
        Destroy,
        Recover,
        Renumber,
    }

    public enum SiteKind
    {
        Station = 0,
        LaunchSite,
        Surface,
        Vessel,
    }
}
