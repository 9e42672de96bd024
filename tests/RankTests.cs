/*
 * Rebuilds the RANK app's ordering inside the test, the AI owners plus the local player sorted by
 * OwnerRanking points for today, and checks the shown place, gap and rows; then it raises a
 * rival's points and checks that the screen only follows once its cache lapses.
 */
using System.Linq;
using Nivalis.GhostSystem.Ai;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class RankTests
    {
        [Fact]
        public void RankOrdersOwnersByTheGamesPointsAndFollowsChanges()
        {
            Host.Start();
            int day = Nivalis.TimeOfDayManager.GameplayGameDay;
            var me = IPropertyOwner.Find(Nivalis.PlayerManager.Instance.LocalPlayer.OwnerId);
            var ai = AiOwnerManager.Instance.Owners;
            float Pts(IPropertyOwner o) => OwnerRanking.Calculate(o, day).Points;
            Host.Open("RANK");
            string s = Host.Screen();
            var order = ai.Append(me).OrderByDescending(Pts).ToList();
            int place = order.IndexOf(me) + 1;
            Assert.Contains($"#{place} OF {order.Count} OWNERS", s);
            Assert.Contains($"{Pts(me):0} pts", s);
            // Needs the player below first place, or place - 2 falls outside the list.
            var above = order[place - 2];
            Assert.Contains($"{Pts(above) - Pts(me):0} pts to pass {above.Name}", s);
            Assert.Contains($"#1\n{order[0].Name}\n{Pts(order[0]):0} pts", s);
            Assert.Contains($"THE CITY  points vs the leader\n4\n{order[3].Name}", s);

            // a rival jumps to the top: the cached ranking holds for 5 s, then the order changes
            var last = order[3];
            last.RankingPoints += 1000f;
            StandIn.Run(3.5f, 0.1f);
            Assert.Contains($"#1\n{order[0].Name}", Host.Screen());
            StandIn.Run(3f, 0.1f);
            s = Host.Screen();
            Assert.Contains($"#1\n{last.Name}\n{Pts(last):0} pts", s);
            // The rival came from fourth, below the player, so passing the player pushes their
            // place down by one.
            Assert.Contains($"#{place + 1} OF {order.Count} OWNERS", s);
        }
    }
}
