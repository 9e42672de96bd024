using System.IO;
using Nivalis.Dialogue;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class CallTests
    {
        static bool BoxShown => DialogueUI.Instance.childCanvasGroup.GetComponent<Canvas>()?.enabled ?? true;

        [Fact]
        public void PhoneCallOpensCallScreenRepliesAndLandsInMessages()
        {
            Host.Start();
            Nivalis.SampleSave.PhoneCall("mara-inspector");
            StandIn.Run(0.5f);
            var ui = DialogueUI.Instance;
            Assert.True(ui.IsRunning);
            Assert.True(PhoneUI.IsOpen);
            string s = Host.Screen();
            Assert.Contains("MARA QUINN", s);
            Assert.Contains("STUCK? USE THE GAME'S DIALOGUE BOX", s);
            Assert.Contains("Hey, it's Mara!", s);
            Assert.DoesNotContain("CONTINUE", s);
            Assert.False(BoxShown);

            StandIn.Run(4f);                                   // the line's voice and read time
            Host.Tap("CONTINUE");
            StandIn.Run(0.3f);
            Assert.Equal("Can you make sure the kitchen is spotless?", ui.CurrentStep.Text);
            // Only the other reply's game button is clickable yet: the early tap sends nothing, and the reply stays open
            var first = ui._choiceInstances[0];
            first.Interactable = first.button.interactable = false;
            Host.Tap("1. I'm on it.");
            StandIn.Run(0.3f);
            Assert.True(ui.IsRunning);
            first.Interactable = first.button.interactable = true;
            StandIn.Run(0.3f);
            Host.Tap("1. I'm on it.");
            StandIn.Run(0.3f);
            Assert.False(ui.IsRunning);
            Assert.Contains("CALL ENDED", Host.Screen());

            StandIn.Run(3f);                                   // the call opened the phone: it closes again
            Assert.False(PhoneUI.IsOpen);
            Assert.True(BoxShown);
            string file = Path.Combine(Host.ConfigDir, "com.zenrobex.nivalisphone.messages.save-alex-01.txt");
            Assert.Contains("M|I'm on it.", File.ReadAllText(file));

            Host.Open("MESSAGES");
            Host.Tap("MARA QUINN");
            s = Host.Screen();
            Assert.Contains("Hey, it's Mara!", s);
            Assert.Contains("I'm on it.", s);

            // CallPopup off: the phone is put away and the game's box takes the call
            Plugin.CallPopup.Value = false;
            Nivalis.SampleSave.PhoneCall("mara-inspector");
            StandIn.Run(2f);
            Assert.True(ui.IsRunning);
            Assert.False(PhoneUI.IsOpen);
        }

        [Fact]
        public void CallWhileOpenPutsPhoneAwayRingsAndEndCallGoesBack()
        {
            Host.Start();
            Host.Open("MESSAGES");
            Nivalis.SampleSave.PhoneCall("mara-inspector");
            StandIn.Run(2f);                                   // the phone steps aside so the call can ring, then takes it
            Assert.True(DialogueUI.Instance.IsRunning);
            Assert.True(PhoneUI.IsOpen);
            Assert.Contains("MARA QUINN", Host.Screen());
            Host.Tap("END CALL");
            StandIn.Run(0.3f);
            Assert.False(DialogueUI.Instance.IsRunning);
            Assert.True(PhoneUI.IsOpen);                       // it was open before the call: it stays, back on MESSAGES
            Assert.True(BoxShown);
            Assert.Contains("MARA QUINN", Host.Screen());
            Assert.DoesNotContain("END CALL", Host.Screen());
        }
    }
}
