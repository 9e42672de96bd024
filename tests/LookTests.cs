using System.Linq;
using Nivalis.Dialogue;
using Nivalis.Navigation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Xunit;

namespace NivalisPhone.Tests
{
    public class LookTests
    {
        static void Same(Color want, Color got) =>
            Assert.True(Mathf.Abs(want.r - got.r) < 0.01f && Mathf.Abs(want.g - got.g) < 0.01f
                        && Mathf.Abs(want.b - got.b) < 0.01f && Mathf.Abs(want.a - got.a) < 0.01f, $"want {want}, got {got}");

        static void Arrow(string row, int i)
        {
            var r = Object.FindObjectsOfType<TMPro.TMP_Text>().Last(t => t.text == row).transform.parent;
            Assert.True(StandIn.Tap(r.GetComponentsInChildren<Image>().Where(m => m.name == "Arrow").ElementAt(i).gameObject));
            StandIn.Frame(); StandIn.Frame();
        }

        [Fact]
        public void HudDialogueBoxWorldFilterAndTapSoundsFollowTheSettings()
        {
            Host.Start();
            var accent = Object.FindObjectsOfType<Image>().Single(i => i.name == "AccentBar");
            Color amber = accent.color;
            var quest = NavigationManager.Instance.GetDisplayDataForMarkerType(NavigationMarkerType.Quest);
            var vendor = NavigationManager.Instance.GetDisplayDataForMarkerType(NavigationMarkerType.Vendor);
            Color questOrig = quest.color, vendorOrig = vendor.color;

            // HUD theme: after the settle time (the phone not yet taken out) the gold accent and gold markers take the theme gold.
            StandIn.Run(4f, 0.25f);
            Same(amber, accent.color);
            StandIn.Run(4f, 0.25f);
            Same(new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, amber.a), accent.color);
            Same(UiKit.Gold, quest.color);
            Same(vendorOrig, vendor.color);

            // World filter: one volume with the default filter's LUT at full strength.
            var vol = Resources.FindObjectsOfTypeAll<PostProcessVolume>().Single();
            var cg = (ColorGrading)vol.sharedProfile.settings.Single();
            Assert.Equal("LUT_Vibrance_2", cg.ldrLut.value.name);
            Assert.Equal(1f, vol.weight);

            Host.Open("SETTINGS");
            Assert.Contains("phone_tap", StandIn.Played.Select(c => c.name));
            Arrow("Filter on whole game", 1);
            Arrow("Filter strength", 0);
            Assert.Equal("LUT_Sunset", cg.ldrLut.value.name);
            Assert.Equal(0.9f, cg.ldrLutContribution.value, 3);
            Arrow("Filter on whole game", 0);
            Arrow("Filter on whole game", 0);
            Assert.Equal("NONE", Plugin.WorldFilter.Value);
            Assert.Equal(0f, vol.weight);
            Assert.Single(Resources.FindObjectsOfTypeAll<PostProcessVolume>());

            // Turning the HUD theme off restores the game's colours.
            Host.Tap("Theme the game's HUD");
            StandIn.Frame();
            Same(amber, accent.color);
            Same(questOrig, quest.color);

            // Tap sounds off: a tap plays nothing.
            Host.Tap("Tap sounds");
            StandIn.Played.Clear();
            Host.Tap("Lock screen");
            Assert.Empty(StandIn.Played);
            Host.Key(Key.R);
            StandIn.Run(1f);

            // A phone call's dialogue box takes the theme and gets its own look back after.
            var ui = DialogueUI.Instance;
            Color bubble = ui.bubble.color, name = ui.speakerName.color;
            Nivalis.SampleSave.PhoneCall("mara-inspector");
            StandIn.Run(0.5f);
            Assert.True(ui.IsRunning);
            Same(new Color(UiKit.Screen.r, UiKit.Screen.g, UiKit.Screen.b, 0.95f), ui.bubble.color);
            Same(UiKit.Gold, ui.speakerName.color);
            Assert.True(ui.bubble.transform.Find("NP_Frame").gameObject.activeSelf);
            ui.Close();
            StandIn.Run(0.2f);
            Same(bubble, ui.bubble.color);
            Same(name, ui.speakerName.color);
            Assert.False(ui.bubble.transform.Find("NP_Frame").gameObject.activeSelf);

            // Calls only (the default): a talk that is not a call keeps the game's look.
            ui.Play(Nivalis.SampleSave.Calls["mara-inspector"], false);
            StandIn.Run(0.2f);
            Same(bubble, ui.bubble.color);
            ui.Close();
        }
    }
}
