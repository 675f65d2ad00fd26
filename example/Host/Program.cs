// The example host: plays the game's part over the stand-ins and no more. It loads every assembly
// under game/GameData (laid out by the build), sets up the small game and the game's own cameras, enters the flight scene and
// runs frames at 50 per second, in real time, for the seconds given (or until Ctrl+C), then saves
// the game and leaves the scene. The log (the mod's, the consumer's, the sidecar's) goes to stdout.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using KerbcastHost;
using UnityEngine;

double seconds = args.Length > 0 ? double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : double.PositiveInfinity;
bool stop = false;
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };

KSPUtil.ApplicationRootPath = Path.Combine(AppContext.BaseDirectory, "game") + Path.DirectorySeparatorChar;
AssemblyLoader.LoadPlugins();
HighLogic.LoadScene(GameScenes.LOADING);
SmallGame.Build();
HighLogic.LoadScene(GameScenes.FLIGHT);

Console.WriteLine("[Host] flight scene up");

const double dt = 0.02;
double ut = Planetarium.GetUniversalTime();
var clock = Stopwatch.StartNew();
for (long frame = 1; !stop && frame * dt <= seconds; frame++)
{
    Planetarium.SetUniversalTime(ut += dt);
    EngineLoop.Frame((float)dt);
    int wait = (int)(frame * dt * 1000 - clock.ElapsedMilliseconds);
    if (wait > 0) Thread.Sleep(wait);
}

GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, GamePersistence.SaveMode.OVERWRITE);
Console.WriteLine("[Host] saved at UT " + ut.ToString("F2") + "; leaving the flight scene");
HighLogic.LoadScene(GameScenes.TRACKSTATION);
