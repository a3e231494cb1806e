/*
 * Steam version of the native store. It creates the Steam purchase processor and listens for the
 * Steam overlay and for successful login, and both trigger the base class's purchase restore.
 * Restoring asks the Steam remote store service to check DLC and refunds and passes the result to
 * the base class. Opening the store overlay sets ShouldRestorePurchases so the restore runs when
 * the overlay closes.
 */
using System;
using Events;
using FG.Common;
using FGClient.CatapultServices;
using Steamworks;
using UnityEngine;
using UniRx;
using Catapult.Modules.Store.Protocol.Dtos;

public class SteamNativeStore : NativeStoreBase
{
    private IStoreTransactionProcessor _iapTransactionProcessor;
    /// <summary>
    /// Created in Initialize and disposed in Shutdown.
    /// </summary>
    private Callback<GameOverlayActivated_t>  _gameOverlayActivatedCallback;
    private Events.EventSystem.Handle? _loginSuccessfulHandle;
    
    public override IStoreTransactionProcessor IapTransactionProcessor => _iapTransactionProcessor;

    public override void Initialize()
    {
        base.Initialize();

        _iapTransactionProcessor = new SteamIapTransactionProcessor();
        _gameOverlayActivatedCallback = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);

        // The handle is kept so Shutdown can deregister this listener.
        _loginSuccessfulHandle = Broadcaster.Instance.Register<LoginSuccessfulEvent>(OnLoginSuccessful);
    }

    public override void Shutdown()
    {
        base.Shutdown();
        _gameOverlayActivatedCallback?.Dispose();
        
        Broadcaster.Instance.Deregister(_loginSuccessfulHandle);
    }

    private void OnLoginSuccessful(LoginSuccessfulEvent obj)
    {
        // Login restores with true, while an overlay close restores with false.
        TryRestorePurchases(true);
    }

    public override void OpenOverlayToStore()
    {
        if (!SteamUtils.IsOverlayEnabled())
        {
            ShowPopup("steam_overlay_not_available_title", "steam_overlay_not_available_description");
            return;
        }

        // Opens this app's own store page; default passes the zero value of the store flag enum.
        SteamFriends.ActivateGameOverlayToStore(SteamUtils.GetAppID(), default);

        // We receive a call to OnGameOverLayActivate callback after activating -or leaving- the Activate store overlay.
        // Due to the way restore purchases is implemented by thirds (Steam), we engage the RestorePurchases flag.
        // It will throw the restore purchases flow during that callback.
        ShouldRestorePurchases = true;
    }

    public override void OpenOverlayToStoreCategory(StoreCategory category)
    {
    }

    public override IObservable<Unit> RestorePurchases()
    {
        Debug.Log("[SteamNativeStore] Restore purchases");

        // A missing service yields an empty success rather than an error, so a restore attempted
        // before services exist does nothing.
        if (CatapultServices.Instance == null || CatapultServices.Instance.StoreService?.RemoteService == null)
        {
            Debug.Log("[SteamNativeStore] RemoteService not found...");
            return Observable.ReturnUnit();
        }

        if (CatapultServices.Instance.StoreService.RemoteService is ISteamStoreRemoteService remoteService)
        {
            // The DTO from the check goes to the base class handler, and AsUnitObservable then
            // drops its value.
            return remoteService
                .CheckSteamDLCAndRefunds()
                .ContinueWith(OnProcessedDlcsDtoReceived)
                .AsUnitObservable();
        }
        
        // A remote service of any other type makes the restore fail.
        return Observable.Throw<Unit>(new Exception($"RemoteService is not type of {typeof(ISteamStoreRemoteService)}"));
    }

    private void OnGameOverlayActivated(GameOverlayActivated_t response)
    {
        // A zero m_bActive means the overlay has just closed, so restore is attempted on every
        // close, not only after OpenOverlayToStore.
        if (!Convert.ToBoolean(response.m_bActive))
        {
            TryRestorePurchases(false);
        }
    }

    private static void ShowPopup(string title, string message)
    {
        // Title and message are passed through as given, and the modal offers only an OK button.
        var eventData = new TryShowModalMessageEvent
        {
            Title = title,
            Message = message,
            ModalType = UIModalMessage.ModalType.Ok
        };
            
        Broadcaster.Instance.Broadcast(eventData);            
    }
}
