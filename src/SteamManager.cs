/*
 * Brings up the Steam side of the client in Awake. It starts the Steam API, builds and initializes
 * the platform services, and starts the backend login with the Steam credential provider. Update
 * pumps Steam callbacks and achievements each frame, and OnDestroy shuts everything down. Both
 * skip their work when Awake stopped early, which a null IdentityProvider marks.
 */
using System;
using FGClient.CatapultServices;
using Steamworks;
using UnityEngine;

/// <summary>
/// Starts the Steam platform layer: the Steam client, the identity, store, achievements and anti-cheat services, and
/// the login to the backend with the Steam identity.
/// </summary>
public class SteamManager : MonoBehaviour
{
    public SteamIdentityProvider IdentityProvider { get; private set; }
    public SteamNativeStore NativeStore { get; private set; }
    public SteamAchievements Achievements { get; private set; }
    public EasyAntiCheatClientService AntiCheat { get; private set; }

    private void Awake()
    {
        Debug.Log($"[SteamManager] Connect lobby: {CommandLineArguments.LaunchOptions.ConnectLobby}");

        if (!SteamAPI.Init())
        {
            Debug.LogError("[SteamManager] SteamAPI.Init failed");
            // Every service stays null, and Update and OnDestroy test IdentityProvider to detect
            // this.
            return;
        }

        IdentityProvider = new SteamIdentityProvider();
        NativeStore = new SteamNativeStore();
        Achievements = new SteamAchievements();
        AntiCheat = new EasyAntiCheatClientService();

        NativeStore.Initialize();
        Achievements.Initialize();
        AntiCheat.Initialize();

        Debug.Log($"[SteamManager] Signed in to Steam as {IdentityProvider.DisplayName}");
        // Subscribing starts the login. An error ends up in the log here, and Login itself logs a
        // failed Result.
        CatapultServices.Instance.Login(IdentityProvider.CreateCredentialProvider())
            .Subscribe(_ => { }, e => Debug.LogError("[SteamManager] Login failed: " + e.Message));
    }

    private void Update()
    {
        if (IdentityProvider == null)
        {
            return;
        }
        // Steam callbacks are dispatched here, once per frame.
        SteamAPI.RunCallbacks();
        Achievements.Update();
    }

    private void OnDestroy()
    {
        if (IdentityProvider == null)
        {
            return;
        }
        NativeStore.Shutdown();
        AntiCheat.Shutdown();
        IdentityProvider.Shutdown();
        // The Steam API is shut down last, after the services that use it.
        SteamAPI.Shutdown();
    }
}
