// Stand-in for the game (Nivalis): property owners (the player and AI rivals) and the owners' city ranking.
using System;
using System.Linq;
using Nivalis.GhostSystem.CustomerLoop;

namespace Nivalis.GhostSystem.Ai
{
    /// <summary>Anyone who owns property: an AI owner, or the player wrapped by its pointer.</summary>
    public class IPropertyOwner : Il2CppSystem.Object
    {
        public string OwnerId;
        public string Name;
        /// <summary>Standing earned outside the venues' figures (reputation, events).</summary>
        public float RankingPoints;

        public IPropertyOwner() { }
        /// <summary>Wraps the owner object behind a pointer (the local player or an AI owner).</summary>
        public IPropertyOwner(IntPtr pointer)
        {
            var p = PlayerManager.InstanceExist() ? PlayerManager.Instance.LocalPlayer : null;
            if (p != null && p.Pointer == pointer) { OwnerId = p.OwnerId; Name = p.DisplayName; return; }
            var ai = AiOwnerManager.InstanceExist() ? AiOwnerManager.Instance.Owners.FirstOrDefault(o => o.Pointer == pointer) : null;
            if (ai != null) { OwnerId = ai.OwnerId; Name = ai.Name; RankingPoints = ai.RankingPoints; }
        }

        public string DisplayedName => Name;

        internal static string PlayerOwnerId() => PlayerManager.InstanceExist() ? PlayerManager.Instance.LocalPlayer?.OwnerId : null;

        /// <summary>The owner with this id: an AI owner, or a wrapper of the player.</summary>
        public static IPropertyOwner Find(string ownerId)
        {
            if (ownerId == null) return null;
            var ai = AiOwnerManager.InstanceExist() ? AiOwnerManager.Instance.Owners.FirstOrDefault(o => o.OwnerId == ownerId) : null;
            if (ai != null) return ai;
            var p = PlayerManager.InstanceExist() ? PlayerManager.Instance.LocalPlayer : null;
            return p != null && p.OwnerId == ownerId ? new IPropertyOwner(p.Pointer) : null;
        }
    }

    public class AiOwnerManager : Singleton<AiOwnerManager>
    {
        /// <summary>The AI owners (host/game sets them).</summary>
        public System.Collections.Generic.List<IPropertyOwner> Owners = new();

        /// <summary>The AI owners, best first by today's ranking.</summary>
        public Il2CppSystem.Collections.Generic.List<IPropertyOwner> GetOwnersRank()
        {
            int day = TimeOfDayManager.GameplayGameDay;
            return new(Owners.Select(o => (o, b: OwnerRanking.Calculate(o, day)))
                .OrderByDescending(x => x.b.Points).ThenByDescending(x => x.b.Total).Select(x => x.o));
        }
    }

    public class OwnerRankBreakdown : Il2CppSystem.Object
    {
        public float Points;
        /// <summary>Properties owned.</summary>
        public int Total;
        /// <summary>Average profit per day so far, in cents.</summary>
        public float AverageDayIncome;
    }

    public static class OwnerRanking
    {
        /// <summary>Points = the owner's own standing + 50 per venue level + 1 per 10.00 of lifetime profit.</summary>
        public static OwnerRankBreakdown Calculate(IPropertyOwner owner, int day)
        {
            var b = new OwnerRankBreakdown { Points = owner.RankingPoints };
            var vm = VenueManager.InstanceExist() ? VenueManager.Instance : null;
            if (vm == null) return b;
            long profit = 0;
            foreach (var v in vm._venues)
            {
                if (v == null || v.OwnerId != owner.OwnerId) continue;
                var rt = vm.GetRuntimeData(v);
                b.Total++;
                if (rt == null) continue;
                b.Points += 50 * rt.CurrentLevel;
                for (int d = 0; d <= day; d++) profit += rt.Finances.GetProfitsForDay(d);
            }
            b.Points += profit / 1000f;
            b.AverageDayIncome = profit / (float)Math.Max(1, day + 1);
            return b;
        }
    }
}
