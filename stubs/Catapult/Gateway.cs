// Stand-in for the game's backend (client connection): gets a credential from the provider and logs in to the in-process server.
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Catapult.Credentials;
using Catapult.Protocol;
using Catapult.Server;
using UnityEngine;

namespace Catapult.Network.Gateway
{
    public class CatapultGatewayConnection
    {
        private static CatapultGatewayConnection _instance;

        public enum State
        {
            Disconnected,
            Connecting,
            Connected
        }

        public static CatapultGatewayConnection Instance => _instance ?? (_instance = new CatapultGatewayConnection());

        internal static CatapultGatewayConnection Existing => _instance;

        public State CurrentState { get; private set; }
        public string PlayerId { get; private set; }

        // Cold: each subscription asks the provider for a credential, then logs in with it.
        public IObservable<Result> Connect(LoginCredential.ICredentialProvider provider)
        {
            return Observable.Create<Result>(observer =>
            {
                CurrentState = State.Connecting;
                PlayerId = null;
                bool done = false;
                Action<Result<string>> finish = result =>
                {
                    if (done)
                    {
                        return;
                    }
                    done = true;
                    PlayerId = result.IsSuccess ? result.Body : null;
                    CurrentState = result.IsSuccess ? State.Connected : State.Disconnected;
                    Debug.Log("[Gateway] " + (PlayerId ?? result.Error?.Message));
                    observer.OnNext(result);
                    observer.OnCompleted();
                };
                try
                {
                    return provider.GetCredential()
                        .Take(1)
                        .SelectMany(credential => CatapultServer.Instance.Login(credential))
                        .Subscribe(finish,
                            e => finish(Result.Failure<string>(e.Message)),
                            () => finish(Result.Failure<string>("No credential")));
                }
                catch (Exception e)
                {
                    EngineLoop.Defer(() => finish(Result.Failure<string>(e.Message)));
                    return Disposable.Empty;
                }
            });
        }

        public void Disconnect()
        {
            CurrentState = State.Disconnected;
            PlayerId = null;
        }
    }
}
