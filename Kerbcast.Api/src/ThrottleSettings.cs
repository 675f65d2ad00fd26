namespace Kerbcast.Api
{
    /// <summary>
    /// Settings a consumer may read and change; only Kerbcast itself derives
    /// from this.
    /// </summary>
    public abstract class ThrottleSettings
    {
        /// <summary>Whether the main screen setting is on; null when it is not known.</summary>
        public abstract bool? MainScreen { get; }

        /// <summary>Turns the main screen setting on or off, answering whether it was applied.</summary>
        public abstract bool SetMainScreen(bool on);

        /// <summary>
        /// The internal constructor keeps any other assembly from deriving its own settings.
        /// </summary>
        internal ThrottleSettings()
        {
        }
    }
}
