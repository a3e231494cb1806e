/*
 * Unlocks Steam achievements and stores stats, retrying a failed store after 20 seconds of
 * unscaled time as long as the caller keeps invoking Update.
 */
using FG.Common;
using FG.Common.CMS;
using Steamworks;
using UnityEngine;

public class SteamAchievements : IAchievements
{
    private float _cooldownToRetryStoreStats = 0;

    public void Initialize()
    {
        if (!SteamUser.BLoggedOn())
        {
            Debug.LogWarning("STEAM : Could not RequestCurrentStats, not yet logged into Steam");
            return;
        }

        // If Steam is not logged on yet, no stats are requested.
        SteamUserStats.RequestCurrentStats();
    }

    public void UnlockAchievement(Achievement achievement)
    {
        if (SteamUserStats.SetAchievement(achievement.SteamID))
        {
            Debug.Log($"STEAM : Awarded achievement {achievement.Id}");
        }
        else
        {
            Debug.LogWarning($"STEAM : Could not award achievement {achievement.Id}");
        }

        // Stats are stored even when setting the achievement failed.
        PostStats();
    }

    public void Update()
    {
        if (_cooldownToRetryStoreStats > 0)
        {
            _cooldownToRetryStoreStats -= Time.unscaledDeltaTime;
            // Unscaled time keeps the countdown running when the time scale is zero, and a retry
            // that fails again sets the cooldown back to 20.
            if (_cooldownToRetryStoreStats <= 0)
            {
                PostStats();
            }
        }
    }

    private void PostStats()
    {
        if (!SteamUserStats.StoreStats())
        {
            _cooldownToRetryStoreStats = 20;
        }
    }
}
