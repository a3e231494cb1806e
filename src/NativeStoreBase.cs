/*
 * Provides the shared plumbing for platform store integrations and leaves opening the overlay and
 * performing the purchase restore to subclasses. Initialize registers for the Catapult services
 * start-up event, which hooks the subclass's IAP transaction processor into the store service, and
 * listens for application focus. Regaining focus requests a purchase restore, which starts only
 * when the Catapult gateway and the store remote service are connected; otherwise the request
 * stays pending for a later attempt. OnProcessedDlcsDtoReceived refreshes loadout, cosmetics and
 * wallet data after a DLC result and then sends refund or restore analytics by comparing Kudos
 * before and after.
 */
using System;
using Catapult;
using Catapult.Modules.Items.Protocol.Dtos;
using Catapult.Modules.Store.Protocol;
using Catapult.Modules.Store.Protocol.Dtos;
using Catapult.Modules.Store.Protocol.Enums;
using Events;
using FallGuys.Player.Protocol.Client.Cosmetics;
using FallGuys.Player.Protocol.Client.Wallet;
using Catapult.Network.Gateway;
using Catapult.Protocol;
using CatapultAnalyticsClient.RewardAnalyticsData;
using FG.Common;
using FG.Common.PlatformServices;
using FGClient;
using FGClient.CatapultServices;
using FGClient.CatapultServices.Exceptions;
using UniRx;
using UnityEngine;

public abstract class NativeStoreBase : INativeStore, IService
{
    private EventSystem.Handle _handle;
    private IDisposable _focusSubscription;

    /// <summary>
    /// Pending-restore flag, set on focus gain or a forced attempt and cleared only once a restore
    /// is actually started.
    /// </summary>
    public bool ShouldRestorePurchases { get; set; }

    public abstract IStoreTransactionProcessor IapTransactionProcessor { get; }

    public virtual void Initialize()
    {
        _handle = Broadcaster.Instance.Register<InitializeCatapultServicesEvent> (OnInitializeCatapultServices);
        _focusSubscription = MainThreadDispatcher.OnApplicationFocusAsObservable()
                            .Subscribe(OnApplicationFocusChanged);
    }

    public virtual void Shutdown()
    {
        Broadcaster.Instance.Deregister(_handle);
        _focusSubscription?.Dispose();
    }

    protected virtual void OnInitializeCatapultServices(InitializeCatapultServicesEvent evt)
    {
        // Routes transactions of type IapPaymentDto to the processor the subclass supplies.
        CatapultServices.Instance.StoreService.RegisterProcessor(typeof(IapPaymentDto), IapTransactionProcessor);
    }

    public abstract void OpenOverlayToStore();

    public abstract void OpenOverlayToStoreCategory(StoreCategory category);

    public abstract IObservable<Unit> RestorePurchases();

    protected void TryRestorePurchases(bool force = false)
    {
        if (force)
        {
            ShouldRestorePurchases = true;
        }

        Debug.Log($"[NativeStoreBase] TryRestorePurchases => {ShouldRestorePurchases}");
        // If the connection checks below fail, the flag stays set, so the next focus gain or
        // forced call tries again.
        if (!ShouldRestorePurchases)
        {
            return;
        }

        if (HasCatapultConnection && CatapultServices.Instance != null)
        {
            IStoreRemoteService remoteService = CatapultServices.Instance.StoreService?.RemoteService;
            if (remoteService != null && remoteService.IsConnected)
            {
                // The flag is cleared as soon as the restore is subscribed, not when it completes;
                // failures go to OnRestorePurchasesFailed and are not retried here.
                RestorePurchases().SubscribeWithOnError(OnRestorePurchasesFailed);
                ShouldRestorePurchases = false;
            }
        }
    }

    protected virtual void OnRestorePurchasesFailed(Exception e)
    {
        if (e != null && !string.IsNullOrEmpty(e.Message))
        {
            Debug.LogWarning("[NativeStoreBase] Error restoring purchases: " + e.Message);
        }
        else
        {
            Debug.LogWarning("[NativeStoreBase] Error restoring purchases");
        }

        // Reported to Backtrace even when the exception is null.
        BacktraceManager.BacktraceInstance?.SendForFailedRequest("RestorePurchases", e, null, null);
    }

    private bool HasCatapultConnection
    {
        get
        {
            CatapultGatewayConnection catapultGatewayConnection = CatapultGatewayConnection.Instance;
            return catapultGatewayConnection != null && catapultGatewayConnection.CurrentState == CatapultGatewayConnection.State.Connected;
        }
    }

    private void OnApplicationFocusChanged(bool focus)
    {
        if (focus)
        {
            ShouldRestorePurchases = true;
            TryRestorePurchases();
        }
    }

    protected static IObservable<ProcessedDlcsDto> OnProcessedDlcsDtoReceived(Result<ProcessedDlcsDto> result)
    {
        // Failed results pass through unchanged with no refresh and no analytics.
        if (!result.IsSuccess)
        {
            return Observable.Return(result.Body);
        }

        // The Kudos snapshot is taken before the refreshes, so SendAnalyticsForTransaction can
        // compare it with the wallet as it stands afterwards.
        RewardCurrencies currenciesBefore = AnalyticsUtilsClient.GetCurrenciesOfPlayer();
        
        // Removals take precedence. When items were both removed and added, this branch covers
        // both, because it also refreshes the cosmetics collection and wallet and the analytics
        // check both lists. The loadout is refreshed first so the local selections match the
        // server.
        if (result.Body?.ItemsRemoved?.Count > 0)
        {
            return CatapultServices.Instance.PlayerCosmeticsService.GetLoadout()
                .Do(RefreshCustomisationSelectionsIfChanged)
                .ContinueWith(CatapultServices.Instance.PlayerCosmeticsService.GetCosmeticsCollection())
                .ContinueWith(CatapultServices.Instance.PlayerWalletService.GetWallet())
                .ContinueWith(_ => Observable.Return(result.Body))
                .Do(data => SendAnalyticsForTransaction(currenciesBefore, data));
        }

        if (result.Body?.ItemsAdded?.Count > 0)
        {
            return CatapultServices.Instance.PlayerCosmeticsService.GetCosmeticsCollection()
                .ContinueWith(CatapultServices.Instance.PlayerWalletService.GetWallet())
                .ContinueWith(_ => Observable.Return(result.Body))
                .Do(data => SendAnalyticsForTransaction(currenciesBefore, data));
        }

        // With no items removed or added, the body is returned with no refresh and no analytics.
        return Observable.Return(result.Body);
    }

    private static void SendAnalyticsForTransaction(RewardCurrencies currenciesBefore, ProcessedDlcsDto processedDlcsDto)
    {
        if (processedDlcsDto == null)
        {
            return;
        }
        
        RewardCurrencies currenciesAfter = AnalyticsUtilsClient.GetCurrenciesOfPlayer();
        // Example: Kudos of 100 before and 80 after, with an empty but non-null ItemsRemoved,
        // still counts as a refund, while a null list never does.
        bool isDeduction = currenciesAfter.Kudos < currenciesBefore.Kudos;
        if (processedDlcsDto.ItemsRemoved != null && (processedDlcsDto.ItemsRemoved.Count > 0 || isDeduction))
        {
            CatapultAnalyticsClient.Store.StoreRefundEvent.TrackEvent(currenciesBefore, currenciesAfter, processedDlcsDto);
        }

        bool isAddition = currenciesAfter.Kudos > currenciesBefore.Kudos;
        if (processedDlcsDto.ItemsAdded != null && (processedDlcsDto.ItemsAdded.Count > 0 || isAddition))
        {
            CatapultAnalyticsClient.Store.StoreRestorePurchasesEvent.TrackEvent(currenciesBefore, currenciesAfter, processedDlcsDto);
        }
    }

    private static void RefreshCustomisationSelectionsIfChanged(Result<LoadoutDto> result)
    {
        CustomisationSelections selections = CustomisationSelections.FromLoadoutDto(result.Body);
        // Selections are replaced and broadcast only when the server loadout differs from the
        // local profile's.
        if (!selections.LoadoutSelectionEquals(GlobalGameStateClient.Instance.PlayerProfile.CustomisationSelections))
        {
            GlobalGameStateClient.Instance.PlayerProfile.CustomisationSelections = selections;
            CustomisationSelectionUtils.BroadcastCustomisationSelections(selections);
        }
    }
}
