/*
 * Holds the client's backend services behind one singleton, made on first use, and logs in through
 * the gateway connection. Login returns the gateway's result stream with a side step that logs the
 * outcome and, on success, sends two events. The cosmetics and wallet services each fetch data for
 * the current PlayerId. Each caches the body of a successful result and keeps its last value when
 * a fetch fails.
 */
using System;
using Catapult.Credentials;
using Catapult.Network.Gateway;
using Catapult.Protocol;
using Catapult.Server;
using Events;
using FallGuys.Player.Protocol.Client.Cosmetics;
using FallGuys.Player.Protocol.Client.Wallet;
using FG.Common;
using UniRx;
using UnityEngine;

namespace FGClient.CatapultServices
{
    public class InitializeCatapultServicesEvent
    {
    }

    /// <summary>
    /// The client's services on the backend, made on first use; logging in broadcasts
    /// InitializeCatapultServicesEvent, then LoginSuccessfulEvent.
    /// </summary>
    public class CatapultServices
    {
        private static CatapultServices _instance;

        public static CatapultServices Instance => _instance ?? (_instance = new CatapultServices());

        /// <summary>
        /// The services are built with the singleton. LobbyService's constructor subscribes to
        /// CatapultServer.LobbyChanged, so that subscription starts on the first read of Instance.
        /// </summary>
        public ILobbyService LobbyService { get; } = new LobbyService();
        public StoreService StoreService { get; } = new StoreService();
        public PlayerCosmeticsService PlayerCosmeticsService { get; } = new PlayerCosmeticsService();
        public PlayerWalletService PlayerWalletService { get; } = new PlayerWalletService();

        public IObservable<Result> Login(LoginCredential.ICredentialProvider credentialProvider)
        {
            // Do runs the logging and broadcasts for each result and passes the result on
            // unchanged to the caller.
            return CatapultGatewayConnection.Instance.Connect(credentialProvider).Do(result =>
            {
                Debug.Log($"[CatapultServices] Login {(result.IsSuccess ? "succeeded as " + CatapultGatewayConnection.Instance.PlayerId : "failed")}");
                if (result.IsSuccess)
                {
                    // The order is fixed: InitializeCatapultServicesEvent goes out first, then
                    // LoginSuccessfulEvent.
                    Broadcaster.Instance.Broadcast(new InitializeCatapultServicesEvent());
                    Broadcaster.Instance.Broadcast(new LoginSuccessfulEvent());
                }
            });
        }

        /// <summary>
        /// The id is read afresh for each request, so a call always uses whatever id the gateway
        /// holds at that moment.
        /// </summary>
        internal static string PlayerId => CatapultGatewayConnection.Instance.PlayerId;
    }

    public class PlayerCosmeticsService
    {
        public LoadoutDto Loadout { get; private set; }
        public CosmeticsCollectionDto Collection { get; private set; }

        public IObservable<Result<LoadoutDto>> GetLoadout()
        {
            // A failed fetch keeps the earlier Loadout, so after a failure the value may be stale
            // rather than cleared.
            return CatapultServer.Instance.GetLoadout(CatapultServices.PlayerId).Do(r => Loadout = r.IsSuccess ? r.Body : Loadout);
        }

        public IObservable<Result<CosmeticsCollectionDto>> GetCosmeticsCollection()
        {
            return CatapultServer.Instance.GetCosmeticsCollection(CatapultServices.PlayerId).Do(r => Collection = r.IsSuccess ? r.Body : Collection);
        }
    }

    public class PlayerWalletService
    {
        public WalletDto Wallet { get; private set; }

        public IObservable<Result<WalletDto>> GetWallet()
        {
            return CatapultServer.Instance.GetWallet(CatapultServices.PlayerId).Do(r => Wallet = r.IsSuccess ? r.Body : Wallet);
        }
    }
}
