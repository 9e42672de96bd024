/*
 * Checks the FARMS screen against the player's own greenhouses. It counts the planter modules read
 * from the game, checks that a rival's greenhouse is left out, and lists a menu crop that nobody
 * is growing. It then takes two growth readings an hour apart and checks the time-left estimate
 * worked out from them.
 */
using System.Linq;
using Nivalis;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class FarmTests
    {
        [Fact]
        public void FarmsCountsPlantersAndEstimatesTimeLeft()
        {
            Host.Start();
            var mine = GreenhouseManager.Instance.Greenhouses.ToArray().Where(g => g.PlayerOwned).ToList();
            var mods = mine.SelectMany(g => g.RuntimeData.Modules.backingList.ToArray().Select(r => r.Value)).ToList();
            Host.Open("FARMS");
            string s = Host.Screen();
            // Planted and ready counts as ready, planted but not ready counts as growing, and
            // anything unplanted counts as empty.
            Assert.Contains($"{mods.Count(m => m.ReadyForHarvest)} ready    {mods.Count(m => m.Planted && !m.ReadyForHarvest)} growing    {mods.Count(m => !m.Planted)} empty", s);
            Assert.Contains("ROOFTOP GREENHOUSE", s);
            Assert.DoesNotContain("HARBOR HOTHOUSE", s);   // a rival's
            Assert.Contains("Chili Pepper\nSpicy Ramen\nPLANT", s);   // a menu crop nobody grows
            var basil = mods.First(m => m.PlantType?.Name == "Basil");
            var lettuce = mods.First(m => m.PlantType?.Name == "Lettuce");
            float g0 = basil.Growth;
            Assert.Contains($"Basil\n{g0 * 100f:0}%\n", s);

            // an hour on the game clock: the crops grow, and the next build has two samples
            TimeOfDayManager.Instance.Advance(60f);
            // Lettuce is forced to full growth, so it moves from growing to ready in the counts
            // checked below.
            lettuce.SetGrowth(1f);
            StandIn.Run(3.5f, 0.1f);
            s = Host.Screen();
            float g1 = basil.Growth;
            Assert.True(g1 > g0);
            // Minutes left equal the remaining growth divided by the growth per minute. For
            // example, g0 = 0.40 and g1 = 0.46 give 0.001 per minute, 0.54 / 0.001 = 540 minutes,
            // shown as ~9.0h.
            float left = (1f - g1) / ((g1 - g0) / 60f);
            Assert.Contains($"Basil\n{g1 * 100f:0}%\n~{left / 60f:0.0}h", s);
            Assert.Contains("Lettuce  AUTO\nREADY", s);
            Assert.Contains("2 ready    1 growing    1 empty", s);
        }
    }
}
