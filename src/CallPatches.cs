using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis.Dialogue;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NivalisPhone;

/// <summary>
/// Harmony postfixes on the game's own dialogue UI that forward phone-call dialogue to Call:
/// start (phone messages only), each step, and the end of the dialogue.
/// </summary>
internal static class CallPatches
{
    [HarmonyPatch(typeof(DialogueUI), nameof(DialogueUI.OnDialogueStart))]
    [HarmonyPostfix]
    private static void Start(bool phoneMessage)
    {
        try
        {
            if (!phoneMessage) return;
            Call.Begin();
            if (Plugin.CallPopup.Value) PhoneUI.Instance?.OpenForCall();
            else PhoneUI.Instance?.PutAwayForCall();
        }
        catch (Exception e) { Plugin.L.LogWarning("Call start hook: " + e.Message); }
    }

    [HarmonyPatch(typeof(DialogueUI), nameof(DialogueUI.OnDialogueStep))]
    [HarmonyPostfix]
    private static void Step(DialogueStepDisplayData stepDisplayData)
    {
        try { Call.Step(stepDisplayData); } catch (Exception e) { Plugin.L.LogWarning("Call step hook: " + e.Message); }
    }

    [HarmonyPatch(typeof(DialogueUI), nameof(DialogueUI.OnDialogueEnd))]
    [HarmonyPostfix]
    private static void End()
    {
        try { Call.End(); } catch { }
    }
}
