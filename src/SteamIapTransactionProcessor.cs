/*
 * Runs a Steam in-app purchase as one observable chain. It asks the remote store service to start
 * a Steam transaction for the player's Steam ID and caches the returned order. It then waits up to
 * ten seconds for the Steam overlay to appear, waits for the Steam authorization response whose
 * order ID matches, and turns that response into a payment option or a cancellation error. Steam
 * callbacks created in Initialize feed two delegate fields that the chain hooks into while it
 * waits. Authorization responses are also queued in a list, so one that arrives before the chain
 * starts listening is not lost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Catapult.Modules.Store.Protocol.Commands.Purchase;
using FGClient.CatapultServices;
using FGClient.CatapultServices.Exceptions;
using Steamworks;
using Catapult.Modules.Store.Protocol.Dtos;
using UniRx;
using UnityEngine;

public class SteamIapTransactionProcessor : IStoreTransactionProcessor
{
    /// <summary>
    /// Seconds of real time that DetectSteamOverlay waits for the overlay before failing the
    /// purchase.
    /// </summary>
    private const float SteamOverlayTimeout = 10f;
    private System.Action<MicroTxnAuthorizationResponse_t> _onSteamAuthorization;
    private System.Action<GameOverlayActivated_t> _onSteamOverlayActivated;
    private Callback<MicroTxnAuthorizationResponse_t> _microTxnAuthorizationCallback;
    private Callback<GameOverlayActivated_t> _onGameOverlayActivatedCallback;
    private SteamTransactionResult _cachedSteamTransaction;
    private ISteamStoreRemoteService _storeRemoteService;
    /// <summary>
    /// Authorization responses not yet claimed by a transaction. Each response is added here before
    /// listeners run, and only the entry matching the cached order is removed, so responses for
    /// other orders stay queued.
    /// </summary>
    private List<MicroTxnAuthorizationResponse_t> _pendingAuthorizationResponses = new List<MicroTxnAuthorizationResponse_t>(1);
    private const string AuthorizationErrorKey = "store_not_authorized_error";
    private const string ReceivingResponseErrorKey = "store_receiving_response_error";

    public void Initialize(IStoreRemoteService storeRemoteService)
    {
        // The explicit cast throws InvalidCastException if the service given is not a Steam store
        // service.
        _storeRemoteService = (ISteamStoreRemoteService) storeRemoteService;

        _microTxnAuthorizationCallback = Callback<MicroTxnAuthorizationResponse_t>.Create(HandleMicroTxnAuthorizationResponse);
        _onGameOverlayActivatedCallback = Callback<GameOverlayActivated_t>.Create(overlayActivated =>
        {
            _onSteamOverlayActivated?.Invoke(overlayActivated);
            
            // A nonzero m_bActive means the overlay opened, so this is true on open and false on
            // close.
            bool overlayActive = overlayActivated.m_bActive != 0;
            
            // A non-null _onSteamAuthorization means a transaction is still waiting for its
            // response, so only an overlay close during a pending purchase in Big Picture mode
            // injects a result.
            if (SteamUtils.IsSteamInBigPictureMode() && !overlayActive && _onSteamAuthorization != null)
            {
                // We don't get a result if the user closes the steam store while the overlay is in Big Picture 
                // Let's inject a cancellation response in this case..
                Debug.Log("[SteamIAP] Closing overlay while pending transaction, triggering non authorized response...");
                // The injected response carries the cached order ID so the waiting transaction
                // matches it, and m_bAuthorized 0 makes HandleMicroTxnResponse fail the purchase
                // as cancelled.
                var cancelMicroTxnResponse = new MicroTxnAuthorizationResponse_t
                {
                    m_bAuthorized = 0,
                    m_ulOrderID = _cachedSteamTransaction.OrderId,
                    m_unAppID = 0
                };
                
                HandleMicroTxnAuthorizationResponse(cancelMicroTxnResponse);
            }
        });
    }

    private void HandleMicroTxnAuthorizationResponse(MicroTxnAuthorizationResponse_t response)
    {
        // The response is queued before listeners are invoked because the listener finds its
        // response by scanning this list, not from the argument.
        _pendingAuthorizationResponses.Add(response);
        _onSteamAuthorization?.Invoke(response);
    }

    public void Shutdown()
    {
        _microTxnAuthorizationCallback?.Dispose();
        _onGameOverlayActivatedCallback?.Dispose();
    }

    public IObservable<PaymentOption> BeginTransaction(FGProduct fgProduct)
    {
        Debug.Log($"[SteamIAP] Begin transaction => {fgProduct}");
        
        // Cleared first so an order from a previous purchase cannot match responses for this one.
        _cachedSteamTransaction = null;

        if (!SteamUtils.IsOverlayEnabled())
        {
            return Observable.Throw<PaymentOption>(new SteamOverlayNotAvailableException());
        }

        var iapPayment = fgProduct.Payment as IapPaymentDto;
        
        // UniRx ContinueWith subscribes each step only after the previous one finishes, so the
        // order ID is cached before the overlay wait and the response wait. An error at any step
        // ends the chain with that error.
        return _storeRemoteService
            .InitSteamTransaction(iapPayment.IapId, SteamUser.GetSteamID().m_SteamID)
            .ContinueWith(CacheInitSteamResponse)
            .ContinueWith(Observable.FromCoroutine<Unit>(observer => DetectSteamOverlay(observer, SteamOverlayTimeout)))
            .ContinueWith(ObserveNextOnSteamAuthorization())
            .ContinueWith(HandleMicroTxnResponse);
    }

    private IObservable<MicroTxnAuthorizationResponse_t> ObserveNextOnSteamAuthorization()
    {
        Debug.Log("[SteamIAP] Preparing to wait for txn response");
        
        return Observable.Create<MicroTxnAuthorizationResponse_t>(observer =>
        {
            Debug.Log("[SteamIAP] Waiting for txn response");
            
            // If there is a pending response for this tnx, just return it. Otherwise wait for the next response.
            if (!CheckPendingAuthorizationResponses(observer))
            {
                Debug.Log("[SteamIAP] Registering callback for next purchase");
                
                // The handler stays attached through responses for other orders and detaches
                // itself only once its own order's response has been emitted.
                _onSteamAuthorization += HandleResponse;

                Debug.Log("[SteamIAP] Registered tnx callback");

                void HandleResponse(MicroTxnAuthorizationResponse_t response)
                {
                    if (CheckPendingAuthorizationResponses(observer))
                    {
                        _onSteamAuthorization -= HandleResponse;
                    }
                }
            }

            return Disposable.Empty;
        }, true);
    }
    
    private bool CheckPendingAuthorizationResponses(IObserver<MicroTxnAuthorizationResponse_t> observer)
    {
        Debug.Log("[SteamIAP] Checking pending");

        // Iterate backwards to be able to remove elements while iterating.
        for (int i = _pendingAuthorizationResponses.Count - 1; i >= 0; i--)
        {
            var microTxnResponse = _pendingAuthorizationResponses[i];

            // Example: pending holds responses for orders A and B and the cached order is B, so
            // index 1 matches, is removed and emitted, while A stays queued. Scanning from the end
            // means the most recently queued match is taken first.
            if (microTxnResponse.m_ulOrderID == _cachedSteamTransaction.OrderId)
            {
                Debug.Log("[SteamIAP] Found matching pending");
                
                _pendingAuthorizationResponses.RemoveAt(i);
                observer.OnNext(microTxnResponse);
                observer.OnCompleted();
                return true;
            }
        }

        Debug.Log("[SteamIAP] Didn't find matching pending");
        
        return false;
    }

    private IEnumerator DetectSteamOverlay(IObserver<Unit> observer, float timeout)
    {
        var detectedOverlay = false;
        // Uses real time, so the timeout is unaffected by Time.timeScale.
        var startTime = Time.realtimeSinceStartup;

        // Invoked from the overlay callback created in Initialize. It completes the observer at
        // once, and the polling loop exits on the next frame.
        _onSteamOverlayActivated = response =>
        {
            Debug.Log("[SteamIAP] Steam overlay detected.");
            detectedOverlay = true;
            observer.OnNext(Unit.Default);
            observer.OnCompleted();
            
            _onSteamOverlayActivated = null;
        };
        
        Debug.Log("[SteamIAP] Start waiting for overlay.");

        // Polls once per frame until the overlay is seen or the timeout passes.
        while (Time.realtimeSinceStartup < startTime + timeout && !detectedOverlay)
        {
            yield return null;
        }

        Debug.Log("[SteamIAP] End waiting for overlay.");
        
        // Detached so later overlay events do not reach an observer that has already completed or
        // failed.
        _onSteamOverlayActivated = null;

        if (!detectedOverlay)
        {
            Debug.Log("[SteamIAP] Overlay not detected.");

            if (Time.realtimeSinceStartup > startTime)
            {
                Debug.Log("[SteamIAP] Overlay detection timeout!.");
                // After a real timeout the purchase fails as if the overlay were unavailable, the
                // same error BeginTransaction raises when the overlay is disabled.
                observer.OnError(new SteamOverlayNotAvailableException());
            }
            else
            {
                Debug.Log("[SteamIAP] Other error.");
                observer.OnError(new TransactionCancelledException("steam_transaction_unknown_error"));
            }
        }
    }

    [AOT.MonoPInvokeCallback(typeof(MicroTxnAuthorizationResponse_t))]
    private IObservable<PaymentOption> HandleMicroTxnResponse(MicroTxnAuthorizationResponse_t response)
    {
        Debug.Log("[SteamIAP] Handle response.");
        
        // A nonzero m_bAuthorized means Steam approved the purchase. The payment option combines
        // the cached order and transaction IDs with the current Steam ID.
        if (response.m_bAuthorized != 0)
        {
            Debug.Log($"[SteamIAP] Finalising transaction: OrderId: {_cachedSteamTransaction.OrderId} | TransactionId: {_cachedSteamTransaction.TransactionId}");
            
            return Observable.Return(new SteamPaymentOption
            {
                OrderId = _cachedSteamTransaction.OrderId,
                TransId = _cachedSteamTransaction.TransactionId,
                SteamId = SteamUser.GetSteamID().m_SteamID
            });
        }

        // Any refusal, including the response injected on a Big Picture overlay close, becomes a
        // cancellation carrying AuthorizationErrorKey.
        return Observable.Throw<PaymentOption>(new TransactionCancelledException(AuthorizationErrorKey));
    }

    private IObservable<Unit> CacheInitSteamResponse(Catapult.Protocol.Result<SteamTransactionResult> result)
    {
        Debug.Log("[SteamIAP] Cache steam response.");
        
        // On failure the body is not cached, and the error stops the chain before the overlay wait
        // begins.
        if (!result.IsSuccess)
        {
            return Observable.Throw<Unit>(new System.Exception(ReceivingResponseErrorKey));
        }

        _cachedSteamTransaction = result.Body;

        return Observable.ReturnUnit();
    }

    public IObservable<CompletedPurchaseDto> OnCompleteTransaction(CompletedPurchaseDto completedPurchaseDto)
    {
        Debug.Log("[SteamIAP] Complete steam transaction.");
        // Steam needs no extra completion step, so the purchase record is passed through
        // unchanged.
        return Observable.Return(completedPurchaseDto);
    }

    public void OnTransactionReportedDuplicateByRemoteService(FGProduct fgProduct)
    {
    }
}
