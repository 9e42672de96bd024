namespace NivalisPhone
{
    [HarmonyLib.HarmonyPatch(typeof(Nivalis.Locale.UI.InGameMenu.Venue.Overview.VenueOverviewTabLevelingSection))]
    static class LevelCapture
    {
        public static System.Collections.Generic.List<(string text, float progress, float goal)> Entries;
        // CreateTodoEntry has an int overload and a float overload; both are
        // captured so that every entry is recorded.
        [HarmonyLib.HarmonyPatch(nameof(Nivalis.Locale.UI.InGameMenu.Venue.Overview.VenueOverviewTabLevelingSection.CreateTodoEntry), new[] { typeof(string), typeof(int), typeof(int) })]
        [HarmonyLib.HarmonyPostfix]
        static void IntEntry(string text, int progress, int goal) => Entries?.Add((text, progress, goal));
        [HarmonyLib.HarmonyPatch(nameof(Nivalis.Locale.UI.InGameMenu.Venue.Overview.VenueOverviewTabLevelingSection.CreateTodoEntry), new[] { typeof(string), typeof(float), typeof(float) })]
        [HarmonyLib.HarmonyPostfix]
        static void FloatEntry(string text, float progress, float goal) => Entries?.Add((text, progress, goal));
    }
}
