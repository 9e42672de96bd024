/*
 * Checks opening and closing the phone. The R key moves from the lock screen to the home grid and
 * back, and gameplay Interact is off only while the phone is open. Opening needs a loaded save and
 * a long enough pad hold. The bracket keys step the media volume, and the game's cursor lock and
 * camera look input are held back only while the phone is up.
 */
using Nivalis;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace NivalisPhone.Tests
{
    public class PhoneTests
    {
        /// <summary>
        /// True while the game's Interact action is enabled, the sign that gameplay input is live.
        /// </summary>
        static bool Interact => S.Get<PlayerInputManager>().Input.m_GameplayControls_Interact.enabled;

        [Fact]
        public void OpensToLockThenHomeAppsAndClosesRestoringGameplay()
        {
            Host.Start();
            Assert.True(Interact);
            Host.Key(Key.R);
            StandIn.Run(0.5f);
            Assert.True(PhoneUI.IsOpen);
            Assert.False(Interact);
            string lockScreen = Host.Screen();
            Assert.True(lockScreen.Contains("CLICK TO UNLOCK"), lockScreen);
            Assert.Contains("14:30", lockScreen);
            Assert.Contains("DAY 12", lockScreen);

            Host.Tap("CLICK TO UNLOCK");
            StandIn.Run(0.5f);
            string home = Host.Screen();
            foreach (var app in new[] { "VENUES", "FARMS", "SHOPPING", "RANK", "GALLERY", "SETTINGS", "XENO", "RADIO",
                                        "HACKS", "LUX", "NOTEPAD", "QUESTS", "MESSAGES", "MAP", "CAMERA" })
                Assert.Contains(app, home);

            Host.Tap("VENUES");
            StandIn.Run(0.5f);
            Assert.Contains("YOUR VENUES", Host.Screen());
            Assert.True(StandIn.Tap(GameObject.Find("HomeKey")));
            StandIn.Run(0.5f);
            Assert.DoesNotContain("YOUR VENUES", Host.Screen());
            Assert.Contains("NOTEPAD", Host.Screen());

            Host.Key(Key.R);
            StandIn.Run(0.5f);
            Assert.False(PhoneUI.IsOpen);
            Assert.True(Interact);
            Assert.DoesNotContain("NOTEPAD", Host.Screen());
        }

        [Fact]
        public void OpensOnlyWithASaveAndAFullPadHold()
        {
            // Without a save the game is not ready, so R does nothing.
            Host.Start(save: false);
            Host.Key(Key.R);
            StandIn.Run(0.3f);
            Assert.False(PhoneUI.IsOpen);

            Nivalis.SampleSave.Load();
            StandIn.Run(0.6f);
            // A 0.2 s hold of select is too short to open; the 0.5 s hold below opens.
            StandIn.HoldPad("select", true);
            StandIn.Run(0.2f);
            StandIn.HoldPad("select", false);
            StandIn.Frame();
            Assert.False(PhoneUI.IsOpen);
            StandIn.HoldPad("select", true);
            StandIn.Run(0.5f);
            StandIn.HoldPad("select", false);
            StandIn.Frame();
            Assert.True(PhoneUI.IsOpen);

            Host.Key(Key.Escape);
            Assert.False(PhoneUI.IsOpen);
        }

        [Fact]
        public void BracketKeysStepTheMediaVolumeOnTheGrid()
        {
            Host.Start();
            Plugin.MediaVolume.Value = 0.37f;
            Host.Home();
            Host.Key(Key.RightBracket);
            // Expected steps: ] takes 0.37 to 0.40, and two presses of [ take that to 0.30.
            Assert.Equal(0.40f, Plugin.MediaVolume.Value, 3);
            Host.Key(Key.LeftBracket);
            Host.Key(Key.LeftBracket);
            Assert.Equal(0.30f, Plugin.MediaVolume.Value, 3);
            Assert.True(GameObject.Find("VolHud").activeSelf);
        }
    
        [Fact]
        public void GameCursorAndLookAreHeldBackOnlyWhileOpen()
        {
            Host.Start();
            var cam = Object.FindObjectOfType<PlayerCameraController>();
            var look = cam.GetComponent<NivalisCinemachineInputProvider>();
            Host.Key(Key.R);
            StandIn.Run(0.5f);
            // Unlocking the cursor and having the game's UI recompute it must leave it unlocked
            // while the phone is open, and a look axis of 5 must read 0.
            Cursor.lockState = CursorLockMode.None;
            S.Get<UIManager>().UpdateCursorState();
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            look.Axes[0] = 5f;
            Assert.Equal(0f, look.GetAxisValue(0));

            Host.Key(Key.R);
            StandIn.Run(0.5f);
            // After closing, an extra frame lets the cursor lock return before it is checked.
            StandIn.Frame();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            look.Axes[0] = 5f;
            Assert.NotEqual(0f, look.GetAxisValue(0));
        }
    }
}
