// Stand-in for the game's Assembly-CSharp.dll, for building and running the mod here, not the game.
// The game's events: handlers are added and removed, and Fire calls each in the order added.
using System.Collections.Generic;

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    /// <summary>
    /// A handler that throws ends this loop and reaches the caller, so the handlers after it are
    /// not called; the game's EventData instead catches and logs each handler's exception and goes
    /// on to the rest.
    /// </summary>
    public void Fire(T data) { foreach (OnEvent e in handlers.ToArray()) e(data); }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    /// <summary>
    /// The same holds here: a throwing handler stops the loop and propagates.
    /// </summary>
    public void Fire(T1 data0, T2 data1) { foreach (OnEvent e in handlers.ToArray()) e(data0, data1); }
}

public static class GameEvents
{
    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>();
    public static EventData<ConfigNode> onGameStatePostLoad = new EventData<ConfigNode>();
    public static EventData<Game> onGameStateCreated = new EventData<Game>();
    public static EventData<Game> onGameStateSaved = new EventData<Game>();
    public static EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>();
    public static EventData<Vessel> onVesselCreate = new EventData<Vessel>();
    public static EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static EventData<Vessel> onVesselLoaded = new EventData<Vessel>();
    public static EventData<Vessel> onVesselUnloaded = new EventData<Vessel>();
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
    public static EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>();
    public static EventData<uint, uint> onVesselPersistentIdChanged = new EventData<uint, uint>();
    public static EventData<Vessel, Vessel> onVesselsUndocking = new EventData<Vessel, Vessel>();
    public static EventData<Vessel, Vessel> onPartDeCoupleNewVesselComplete = new EventData<Vessel, Vessel>();
    public static EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>();
    public static EventData<ProtoVessel> onVesselTerminated = new EventData<ProtoVessel>();
    public static EventData<Part> onPartDie = new EventData<Part>();
    public static EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>();
    public static EventData<FromToAction<Part, Part>> onCrewBoardVessel = new EventData<FromToAction<Part, Part>>();
    public static EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>();
}
