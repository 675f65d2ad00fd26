using System.Diagnostics;

// Carries the light history in the save. Both save and load are metered when telemetry is on.
namespace Kerbcast
{
    /// <summary>
    /// Added to every game, loaded in flight, the tracking station and the space centre.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.SPACECENTER)]
    internal sealed class LightHistoryScenario : ScenarioModule
    {
        public override void OnSave(ConfigNode node)
            => Timed(Telemetry.Save, () => LightHistoryHost.SaveTo(node));

        public override void OnLoad(ConfigNode node)
            => Timed(Telemetry.Load, () => LightHistoryHost.LoadFrom(node));

        private static void Timed(CostMeter meter, System.Action work)
        {
            // With telemetry off the work runs untimed and nothing is recorded.
            if (!KerbcastSettings.EnableTelemetry) { work(); return; }
            long start = Stopwatch.GetTimestamp();
            work();
            meter.Record(Telemetry.Ms(Stopwatch.GetTimestamp() - start));
        }
    }
}
