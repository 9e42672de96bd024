// The host's part around the plug-in, and no more: the loader's (a config folder of its own, Plugin.Load),
// the engine's (the frame loop through the engine stand-in), the game's (the sample save) and the player's
// (keys, taps, pad and the screen, one command a line from standard input).
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
System.Reflection.Assembly.Load("XenoBreach");            // the second plug-in, found by reflection
new NivalisPhone.Plugin().Load();
StandIn.Frame();
Nivalis.SampleSave.Load();
StandIn.Run(1f);

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    string arg = parts.Length > 1 ? parts[1].Trim() : "";
    switch (parts[0])
    {
        case "key": StandIn.Press(Enum.Parse<Key>(arg, true)); StandIn.Frame(); break;
        case "tap":
            if (!StandIn.Tap(arg)) Console.WriteLine($"(nothing labelled '{arg}' on screen)");
            StandIn.Frame();
            break;
        case "pad":
            // "pad <button>" presses it for a frame; "pad <button> <seconds>" holds it that long.
            var p = arg.Split(' ');
            if (p.Length > 1) { StandIn.HoldPad(p[0], true); StandIn.Run(float.Parse(p[1], CultureInfo.InvariantCulture)); StandIn.HoldPad(p[0], false); }
            else StandIn.PressPad(p[0]);
            StandIn.Frame();
            break;
        case "wait":
            // In real time, so the helper processes (the radio's now-playing) keep pace with the frames.
            for (float t = float.Parse(arg, CultureInfo.InvariantCulture); t > 0f; t -= 1f / 30f) { StandIn.Frame(1f / 30f); System.Threading.Thread.Sleep(33); }
            break;
        case "press":
            // "press <object name> [n]": the n-th visible object of that name, for controls with no text.
            var np = arg.Split(' ');
            var target = StandIn.FindDrawn(np[0], np.Length > 1 ? int.Parse(np[1]) : 1);
            if (!StandIn.Tap(target)) Console.WriteLine($"(no '{arg}' on screen)");
            StandIn.Frame();
            break;
        case "call":
            // The game's part: a contact from the save rings (default: the save's first call).
            if (arg.Length > 0 && !Nivalis.SampleSave.Calls.ContainsKey(arg)) Console.WriteLine($"(no call '{arg}' in the save)");
            else Nivalis.SampleSave.PhoneCall(arg.Length > 0 ? arg : null);
            break;
        case "clock":
            // The game's clock moves on that many minutes, rolling into the next days.
            Nivalis.Singleton<Nivalis.TimeOfDayManager>.Instance.Advance(float.Parse(arg, CultureInfo.InvariantCulture));
            StandIn.Frame();
            break;
        case "screen": Console.WriteLine(StandIn.Screen()); break;
        case "quit": StandIn.Quit(); return;
        default: Console.WriteLine("commands: key <Key>, tap <label>, press <object name> [n], pad <button> [seconds], call [id], clock <minutes>, wait <seconds>, screen, quit"); break;
    }
}
StandIn.Quit();
