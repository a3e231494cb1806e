// Stand-in for the game's backend analytics client: reward currencies and the two store events, which log and count.
using System.Linq;
using Catapult.Modules.Store.Protocol;
using CatapultAnalyticsClient.RewardAnalyticsData;
using UnityEngine;

namespace CatapultAnalyticsClient.RewardAnalyticsData
{
    public class RewardCurrencies
    {
        public int Kudos { get; set; }
    }
}

namespace CatapultAnalyticsClient.Store
{
    public static class StoreRefundEvent
    {
        public static int Tracked;

        public static void TrackEvent(RewardCurrencies before, RewardCurrencies after, ProcessedDlcsDto dto)
        {
            Tracked++;
            Debug.Log($"[Analytics] StoreRefund: Kudos {before?.Kudos} -> {after?.Kudos}, removed [{string.Join(", ", dto?.ItemsRemoved?.Select(i => i.Id) ?? new string[0])}]");
        }
    }

    public static class StoreRestorePurchasesEvent
    {
        public static int Tracked;

        public static void TrackEvent(RewardCurrencies before, RewardCurrencies after, ProcessedDlcsDto dto)
        {
            Tracked++;
            Debug.Log($"[Analytics] StoreRestorePurchases: Kudos {before?.Kudos} -> {after?.Kudos}, added [{string.Join(", ", dto?.ItemsAdded?.Select(i => i.Id) ?? new string[0])}]");
        }
    }
}
