/*
 * Starting the plug-in writes its settings file and creates a PhoneUI; pressing R then brings up
 * the lock screen with its unlock prompt and a day line.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadWritesSettingsAndROpensTheLockScreen()
        {
            Host.Start();
            Assert.True(File.Exists(Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg")));
            Assert.NotNull(Object.FindObjectOfType<PhoneUI>());
            Host.Key(UnityEngine.InputSystem.Key.R);
            StandIn.Run(1f);
            string screen = Host.Screen();
            Assert.Contains("CLICK TO UNLOCK", screen);
            Assert.Contains("DAY", screen.ToUpper());
        }
    }
}
