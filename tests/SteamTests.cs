/*
 * These tests cover the SteamManager's platform work. That includes launch arguments parsed by a
 * separate host process, and sign-in with a hex ticket credential. It also includes restoring and
 * refunding DLC on focus and on overlay close, retrying achievement stat storage, and the
 * anti-cheat client's online-play flag and message relay. Most tests run in-process through
 * Harness, with behaviour set on SteamStandIn and AntiCheatStandIn. RunHost starts Host.dll from
 * the test output folder instead, so arguments are read at real process start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Catapult.Network.Gateway;
using CatapultAnalyticsClient.Store;
using EasyAntiCheat;
using EasyAntiCheat.Client;
using Events;
using FG.Common;
using FG.Common.CMS;
using FGClient;
using FGClient.CatapultServices;
using GameServer;
using Steamworks;
using Xunit;

public class SteamTests
{
    private static SteamManager Steam => Harness.Find<SteamManager>();

    private static string RunHost(string arguments)
    {
        // The scene name MainMenu comes first and the test's arguments after it; the dll path is
        // quoted so a folder with spaces still works.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" MainMenu {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (Process host = Process.Start(start))
        {
            // quit is written before reading, so the host can exit and ReadToEnd can return.
            host.StandardInput.WriteLine("quit");
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void InviteLaunchIsParsedAtTheStart()
    {
        string invited = RunHost("+connect_lobby 42");
        Assert.Contains("Game started from Steam invite to lobby: 42", invited);
        Assert.Contains("[SteamManager] Connect lobby: 42", invited);
        // A missing, empty or non-numeric lobby argument all come out as lobby 0.
        Assert.Contains("[SteamManager] Connect lobby: 0", RunHost(""));
        Assert.Contains("[SteamManager] Connect lobby: 0", RunHost("+connect_lobby"));
        Assert.Contains("[SteamManager] Connect lobby: 0", RunHost("+connect_lobby abc"));
    }

    [Fact]
    public void SignInSendsTheTicketAsHexAndLogsInToTheBackend()
    {
        // The persona name is set before the scene loads, so the identity provider's display name
        // uses it.
        Harness.Start("MainMenu", () => SteamStandIn.PersonaName = "Tester");
        int logins = 0;
        Broadcaster.Instance.Register<LoginSuccessfulEvent>(_ => logins++);
        Assert.NotEqual(CatapultGatewayConnection.State.Connected, CatapultGatewayConnection.Instance.CurrentState);

        // Within 0.1 seconds the connection is up, the player id is steam_ plus the user id, and
        // one login event has fired.
        Harness.Type("wait 0.1");
        Assert.Equal(CatapultGatewayConnection.State.Connected, CatapultGatewayConnection.Instance.CurrentState);
        Assert.Equal("steam_" + SteamStandIn.UserId, CatapultGatewayConnection.Instance.PlayerId);
        Assert.Equal(1, logins);
        Assert.Equal("Tester", Steam.IdentityProvider.DisplayName);

        Catapult.Credentials.LoginCredential credential = null;
        Steam.IdentityProvider.CreateCredentialProvider().GetCredential().Subscribe(c => credential = c);
        // The credential arrives asynchronously, so nothing is set until frames have passed.
        Assert.Null(credential);
        Harness.Type("wait 0.02");
        Assert.Equal("SteamSignIn", credential.CredentialTypeId);
        // The value is the user id's bytes in hex, in BitConverter's machine byte order, followed
        // by eight more hex digits.
        Assert.Matches("^" + Convert.ToHexString(BitConverter.GetBytes(SteamStandIn.UserId)) + "[0-9A-F]{8}$", credential.Value);

        // When the ticket fails, the credential request reports an error instead of a value.
        SteamStandIn.TicketFails = true;
        Exception failure = null;
        Steam.IdentityProvider.CreateCredentialProvider().GetCredential().Subscribe(_ => { }, e => failure = e);
        Harness.Type("wait 0.02");
        Assert.NotNull(failure);
    }

    [Fact]
    public void RestoreGrantsAndTakesBackDlcOnFocusAndOverlayClose()
    {
        Harness.Start("MainMenu");
        Harness.Type("wait 0.2");
        Assert.True(Harness.Logged("[SteamNativeStore] Restore purchases"));
        CatapultServices services = CatapultServices.Instance;
        // The counters are static, so they are read first and the checks look only at changes made
        // here.
        int restores = StoreRestorePurchasesEvent.Tracked, refunds = StoreRefundEvent.Tracked;

        SteamStandIn.GrantDlc(1200);
        // Losing and regaining focus runs a restore, which adds dlc_1200, sets Kudos to 500 and
        // tracks one restore; the loadout is still null.
        Harness.Type("focus off", "focus on", "wait 0.2");
        Assert.Contains("dlc_1200", services.PlayerCosmeticsService.Collection.Items);
        Assert.Equal(500, services.PlayerWalletService.Wallet.Kudos);
        Assert.Equal(restores + 1, StoreRestorePurchasesEvent.Tracked);
        Assert.Null(services.PlayerCosmeticsService.Loadout);

        SteamStandIn.RefundDlc(1200);
        Steam.NativeStore.OpenOverlayToStore();
        // The refund is not processed while the overlay is open.
        Harness.Type("wait 0.1");
        Assert.Equal(refunds, StoreRefundEvent.Tracked);
        SteamStandIn.CloseOverlay();
        // Closing the overlay restores again: the item is removed, Kudos drop to 0, one refund is
        // tracked, and a loadout now matches the profile's costume top.
        Harness.Type("wait 0.2");
        Assert.DoesNotContain("dlc_1200", services.PlayerCosmeticsService.Collection.Items);
        Assert.Equal(0, services.PlayerWalletService.Wallet.Kudos);
        Assert.Equal(refunds + 1, StoreRefundEvent.Tracked);
        Assert.Equal(services.PlayerCosmeticsService.Loadout.CostumeTop, GlobalGameStateClient.Instance.PlayerProfile.CustomisationSelections.CostumeTopOption.Id);
    }

    [Fact]
    public void RestoreWaitsForTheBackendAndOverlayNeedsEnabling()
    {
        Harness.Start("MainMenu");
        Harness.Type("wait 0.2");
        // While disconnected, a focus restore is put off: nothing is logged and
        // ShouldRestorePurchases stays set until a focus after reconnecting.
        CatapultGatewayConnection.Instance.Disconnect();
        Harness.Logs.Clear();

        Harness.Type("focus on", "wait 0.1");
        Assert.False(Harness.Logged("[SteamNativeStore] Restore purchases"));
        Assert.True(Steam.NativeStore.ShouldRestorePurchases);
        CatapultGatewayConnection.Instance.Connect(Steam.IdentityProvider.CreateCredentialProvider()).Subscribe();
        Harness.Type("wait 0.1", "focus on", "wait 0.1");
        Assert.True(Harness.Logged("[SteamNativeStore] Restore purchases"));
        Assert.False(Steam.NativeStore.ShouldRestorePurchases);

        SteamStandIn.OverlayEnabled = false;
        Steam.NativeStore.OpenOverlayToStore();
        // With the overlay disabled, opening the store shows an OK modal and the overlay stays
        // closed.
        Assert.True(Harness.Logged("[Modal Ok] Steam overlay not available: Enable the Steam overlay to open the store."));
        Assert.False(SteamStandIn.OverlayOpen);
    }

    [Fact]
    public void AchievementsUnlockStoreAndRetryEveryTwentySeconds()
    {
        Harness.Start("MainMenu");
        SteamStandIn.StoreStatsFails = true;
        Steam.Achievements.UnlockAchievement(new Achievement { Id = "first_win", SteamID = "ACH_FIRST_WIN" });
        Assert.True(Harness.Logged("STEAM : Awarded achievement first_win"));
        // A failed StoreStats starts a 20 second cooldown.
        Assert.Equal(20f, Harness.Get<float>(Steam.Achievements, "_cooldownToRetryStoreStats"));

        Harness.Type("wait 20.05");
        // Storing still fails after 20.05 s, so the cooldown restarts and sits just under 20. Once
        // storing succeeds, the next retry leaves it at zero or below.
        Assert.InRange(Harness.Get<float>(Steam.Achievements, "_cooldownToRetryStoreStats"), 19.9f, 20f);
        SteamStandIn.StoreStatsFails = false;
        Harness.Type("wait 20.05");
        Assert.True(Harness.Get<float>(Steam.Achievements, "_cooldownToRetryStoreStats") <= 0);
    }

    [Fact]
    public void AchievementsWarnWhenNotLoggedOn()
    {
        // This is set before load, so Steam reports not logged on from the start.
        Harness.Start("MainMenu", () => SteamStandIn.LoggedOn = false);
        Steam.Achievements.UnlockAchievement(new Achievement { Id = "first_win", SteamID = "ACH_FIRST_WIN" });

        Assert.True(Harness.Logged("Warning: STEAM : Could not RequestCurrentStats, not yet logged into Steam"));
        Assert.True(Harness.Logged("Warning: STEAM : Could not award achievement first_win"));
    }

    [Fact]
    public void AntiCheatAllowsOnlinePlayAfterLoadAndRelaysMessages()
    {
        Harness.Start("MainMenu");
        EasyAntiCheatClientService antiCheat = Steam.AntiCheat;
        int changes = 0;
        antiCheat.OnAllowOnlinePlayChanged += _ => changes++;
        // Online play starts off and changes once, when loading finishes.
        Assert.False(antiCheat.AllowOnlinePlay);

        Harness.Type("wait 0.1");
        Assert.True(antiCheat.AllowOnlinePlay);
        Assert.Equal(1, changes);

        AntiCheatGameServer server = new AntiCheatGameServer();
        // Connecting before the network manager has a server sends nothing; after connecting, one
        // message reaches the server and one reaches the anti-cheat client.
        antiCheat.ConnectToGameServer();
        Harness.Type("wait 0.1");
        Assert.Equal(0, server.ReceivedCount);
        GlobalGameStateClient.Instance.NetworkManager.ConnectToServer(server);
        antiCheat.ConnectToGameServer();
        Harness.Type("wait 0.1");
        Assert.Equal(1, server.ReceivedCount);
        Assert.Single(AntiCheatStandIn.ReceivedMessages);

        // Disconnecting the network manager also disconnects the anti-cheat client, and no more
        // messages reach the server.
        GlobalGameStateClient.Instance.NetworkManager.DisconnectFromServer();
        Harness.Type("wait 0.1");
        Assert.True(Harness.Logged("[EAC Client] DisconnectFromGameServer"));
        Assert.Equal(1, server.ReceivedCount);
    }

    [Fact]
    public void AntiCheatKeepsOnlinePlayOffOnLoadFailureOrError()
    {
        // A failed load keeps online play off; the second Start resets everything for the error
        // case.
        Harness.Start("MainMenu", () => AntiCheatStandIn.LoadOutcome = LoadResult.Failed);
        Harness.Type("wait 0.1");
        Assert.False(Steam.AntiCheat.AllowOnlinePlay);
        Assert.True(Harness.Logged("[EAC Client] Load completed: False"));

        Harness.Start("MainMenu");
        Harness.Type("wait 0.1");
        // A runtime error turns online play off and keeps the error's message.
        AntiCheatStandIn.RaiseError("Integrity check failed");
        Harness.Type("wait 0.1");
        Assert.False(Steam.AntiCheat.AllowOnlinePlay);
        Assert.Equal("Integrity check failed", Steam.AntiCheat.ErrorMessage.Message);
    }
}
