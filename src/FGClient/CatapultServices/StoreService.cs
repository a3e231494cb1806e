/*
 * Links the store to the backend for Steam purchases. StoreService owns one
 * SteamStoreRemoteService and hands it to each transaction processor as that processor is
 * registered under its payment type. The remote service reads its connection state from the
 * gateway and forwards DLC and refund checks and transaction starts with the current PlayerId. The
 * exception types carry a failed transaction's title and message; a cancellation has no title.
 */
using System;
using System.Collections.Generic;
using Catapult.Modules.Store.Protocol;
using Catapult.Modules.Store.Protocol.Commands.Purchase;
using Catapult.Modules.Store.Protocol.Dtos;
using Catapult.Network.Gateway;
using Catapult.Protocol;
using Catapult.Server;

namespace FGClient.CatapultServices
{
    public interface IStoreRemoteService
    {
        bool IsConnected { get; }
    }

    public interface ISteamStoreRemoteService : IStoreRemoteService
    {
        IObservable<Result<ProcessedDlcsDto>> CheckSteamDLCAndRefunds();
        IObservable<Result<SteamTransactionResult>> InitSteamTransaction(string iapId, ulong steamId);
    }

    /// <summary>
    /// The store's calls to the backend for Steam: DLC and refund checks, and opening Steam transactions.
    /// </summary>
    public class SteamStoreRemoteService : ISteamStoreRemoteService
    {
        /// <summary>
        /// The state is read live from the gateway on each access, so it follows the connection as
        /// it changes.
        /// </summary>
        public bool IsConnected => CatapultGatewayConnection.Instance.CurrentState == CatapultGatewayConnection.State.Connected;

        public IObservable<Result<ProcessedDlcsDto>> CheckSteamDLCAndRefunds()
        {
            return CatapultServer.Instance.CheckSteamDlcAndRefunds(CatapultServices.PlayerId);
        }

        /// <summary>
        /// Both ids go to the server: the backend PlayerId from the gateway and the Steam account
        /// id given by the caller.
        /// </summary>
        public IObservable<Result<SteamTransactionResult>> InitSteamTransaction(string iapId, ulong steamId)
        {
            return CatapultServer.Instance.InitSteamTransaction(CatapultServices.PlayerId, iapId, steamId);
        }
    }

    public interface IStoreTransactionProcessor
    {
        void Initialize(IStoreRemoteService storeRemoteService);
        void Shutdown();
        IObservable<PaymentOption> BeginTransaction(FGProduct fgProduct);
        IObservable<CompletedPurchaseDto> OnCompleteTransaction(CompletedPurchaseDto completedPurchaseDto);
        void OnTransactionReportedDuplicateByRemoteService(FGProduct fgProduct);
    }

    public class FGProduct
    {
        public string Id;
        /// <summary>
        /// Payment is untyped, so nothing here checks what it holds.
        /// </summary>
        public object Payment;

        public override string ToString()
        {
            // A product prints as its Id, for example in log text.
            return Id;
        }
    }

    /// <summary>
    /// Keeps a transaction processor per payment type, each initialized with the remote service.
    /// </summary>
    public class StoreService
    {
        private readonly Dictionary<Type, IStoreTransactionProcessor> _processors = new Dictionary<Type, IStoreTransactionProcessor>();

        public IStoreRemoteService RemoteService { get; } = new SteamStoreRemoteService();

        public void RegisterProcessor(Type paymentType, IStoreTransactionProcessor processor)
        {
            // Registering a second processor for the same type replaces the first in the map, and
            // the new processor is still initialized.
            _processors[paymentType] = processor;
            processor.Initialize(RemoteService);
        }
    }
}

namespace FGClient.CatapultServices.Exceptions
{
    /// <summary>
    /// A failed transaction; title and message are localisation keys.
    /// </summary>
    public class TransactionErrorException : Exception
    {
        public string Title { get; }

        public TransactionErrorException(string title, string message) : base(message)
        {
            Title = title;
        }
    }

    public class TransactionCancelledException : TransactionErrorException
    {
        /// <summary>
        /// The base receives null as Title, so a cancellation carries only a message.
        /// </summary>
        public TransactionCancelledException(string message) : base(null, message)
        {
        }
    }
}
