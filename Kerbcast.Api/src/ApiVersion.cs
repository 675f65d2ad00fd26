/*
 * Declares the public ApiFeature enum, numbered from CameraControl = 0, and an internal minor
 * version constant of 2.
 */
namespace Kerbcast.Api
{
    public enum ApiFeature
    {
        CameraControl = 0,
        CraftIdentity,
        Throttle,
        LightSpeed,
        CommandLock,
        CommandAim,
        CommandFeeds,
        WorldModel,
    }

    internal static class ApiVersion
    {
        internal const int Minor = 2;
    }
}
