/*
 * The FramePacingFix setting: a 1 ms Windows timer, above-normal priority for the game's process
 * and gentler garbage collection while the game runs. Apply does it when the setting is on; Undo
 * (on quit) puts back what Apply changed. The timer is Windows only; elsewhere it is skipped.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;

namespace NivalisPhone
{
    internal static class PerfFix
    {
        [DllImport("winmm.dll")] static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")] static extern uint timeEndPeriod(uint ms);

        static bool _applied, _timer;
        static ProcessPriorityClass _priority;
        static GCLatencyMode _latency;

        public static void Apply()
        {
            if (_applied || Plugin.PerfFix == null || !Plugin.PerfFix.Value) return;
            _applied = true;
            _latency = GCSettings.LatencyMode;
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            if (OperatingSystem.IsWindows())
            {
                _timer = timeBeginPeriod(1) == 0;
                using var p = Process.GetCurrentProcess();
                _priority = p.PriorityClass;
                p.PriorityClass = ProcessPriorityClass.AboveNormal;
                Plugin.L?.LogInfo("Perf fix on: 1 ms timer, above-normal priority, low-latency GC.");
            }
            else Plugin.L?.LogInfo("Perf fix: no Windows here, only the gentler GC is on.");
        }

        public static void Undo()
        {
            if (!_applied) return;
            _applied = false;
            GCSettings.LatencyMode = _latency;
            if (!OperatingSystem.IsWindows()) return;
            if (_timer) { timeEndPeriod(1); _timer = false; }
            using var p = Process.GetCurrentProcess();
            p.PriorityClass = _priority;
        }
    }
}
