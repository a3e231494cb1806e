/*
 * These tests cover the Steam in-app purchase processor on the scene's SteamManager. Buy begins a
 * transaction, runs the given wait, and returns a function that reads whatever result or error the
 * subscription has stored so far. Steam behaviour is set on SteamStandIn before or during the
 * wait, including authorizing the next purchase, overlay availability, big picture mode and
 * closing the overlay.
 */
using System;
using Catapult.Modules.Store.Protocol.Commands.Purchase;
using Catapult.Modules.Store.Protocol.Dtos;
using FGClient.CatapultServices;
using FGClient.CatapultServices.Exceptions;
using Steamworks;
using Xunit;

public class PurchaseTests
{
    private static IStoreTransactionProcessor Processor => Harness.Find<SteamManager>().NativeStore.IapTransactionProcessor;

    private static void SignIn()
    {
        Harness.Start("MainMenu");
        Harness.Type("wait 0.2");
    }

    private static Func<object> Buy(string iapId, string wait = "wait 0.2")
    {
        object outcome = null;
        Processor.BeginTransaction(new FGProduct { Id = iapId, Payment = new IapPaymentDto { IapId = iapId } })
            .Subscribe(option => outcome = option, error => outcome = error);
        // An empty wait string lets a test read the outcome before any more time is waited.
        Harness.Type(wait);
        return () => outcome;
    }

    private static void AssertNotAuthorized(object outcome)
    {
        Assert.Equal("store_not_authorized_error", Assert.IsType<TransactionCancelledException>(outcome).Message);
    }

    [Fact]
    public void UnpaidPurchaseIsNotAuthorized()
    {
        SignIn();
        AssertNotAuthorized(Buy("kudos_1000")());
        Assert.True(Harness.Logged("[SteamIAP] Steam overlay detected."));
    }

    [Fact]
    public void PurchaseAuthorizedByTheTestGivesTheBackendsIds()
    {
        SignIn();
        SteamStandIn.AuthorizeNextPurchase();
        SteamPaymentOption payment = Assert.IsType<SteamPaymentOption>(Buy("season_pass")());

        // The processor caches the Steam transaction, and the payment option must carry its order
        // and transaction ids plus the Steam user id.
        SteamTransactionResult order = Harness.Get<SteamTransactionResult>(Processor, "_cachedSteamTransaction");
        Assert.Equal(order.OrderId, payment.OrderId);
        Assert.Equal(order.TransactionId, payment.TransId);
        Assert.Equal(SteamStandIn.UserId, payment.SteamId);
        CompletedPurchaseDto completed = new CompletedPurchaseDto();
        Processor.OnCompleteTransaction(completed).Subscribe(dto => Assert.Same(completed, dto));
        // After completion no authorization is left, so the next purchase is refused again.
        AssertNotAuthorized(Buy("season_pass")());
    }

    [Fact]
    public void AnAuthorizationBeforeTheWaitIsStillMatched()
    {
        SignIn();
        Harness.Find<SteamManager>().NativeStore.OpenOverlayToStore();
        Harness.Type("wait 0.1");
        // An authorization made while the overlay is open is found as pending when the purchase
        // begins, so no callback is registered for a later purchase.
        SteamStandIn.AuthorizeNextPurchase();

        Assert.IsType<SteamPaymentOption>(Buy("kudos_1000")());
        Assert.True(Harness.Logged("[SteamIAP] Found matching pending"));
        Assert.False(Harness.Logged("[SteamIAP] Registering callback for next purchase"));
    }

    [Fact]
    public void MissingOverlayFailsAtOnceOrAfterTenSeconds()
    {
        SignIn();
        SteamStandIn.OverlayEnabled = false;
        // With the overlay disabled, the purchase fails at once.
        Assert.IsType<SteamOverlayNotAvailableException>(Buy("kudos_1000", "")());

        SteamStandIn.OverlayEnabled = true;
        Func<object> outcome = Buy("kudos_1000", "");
        // Disabling the overlay after the purchase has begun makes it fail only after ten seconds:
        // nothing has happened at 9.9 s, and the failure is there by 10.1 s.
        SteamStandIn.OverlayEnabled = false;
        Harness.Type("wait 9.9");
        Assert.Null(outcome());
        Harness.Type("wait 0.2");
        Assert.IsType<SteamOverlayNotAvailableException>(outcome());
    }

    [Fact]
    public void ClosingTheBigPictureOverlayRefusesThePurchase()
    {
        SignIn();
        SteamStandIn.BigPictureMode = true;
        Func<object> outcome = Buy("kudos_1000", "wait 0.5");
        // In big picture mode the purchase is still unresolved after half a second, until the
        // overlay closes.
        Assert.Null(outcome());

        SteamStandIn.CloseOverlay();
        Harness.Type("wait 0.1");
        AssertNotAuthorized(outcome());
    }

    [Fact]
    public void BackendRefusingTheOrderFails()
    {
        SignIn();
        // An iap id the backend does not know fails with a response error.
        Assert.Equal("store_receiving_response_error", Assert.IsAssignableFrom<Exception>(Buy("unknown_pack")()).Message);
    }
}
