/*
 * Tracks the private lobby the player is in and keeps PartyStateManager's member list in line with
 * it. Each request goes through Send, which fails at once when the gateway is not connected.
 * Create, join, refresh and server-pushed changes replace Lobby and pass its participants on to
 * PartyStateManager. GetLobby and LeaveLobby read Lobby.Id, so they need a current lobby.
 */
using System;
using Catapult.Network.Exceptions;
using Catapult.Network.Gateway;
using Catapult.Protocol;
using Catapult.Server;
using Events;
using FallGuys.Lobby.Protocol.Client.Lobbies;
using FG.Common;
using UniRx;

namespace FGClient.CatapultServices
{
    public interface ILobbyService
    {
        LobbyDto Lobby { get; }
        bool IsInLobby { get; }
        IObservable<Result<LobbyDto>> CreateLobby();
        IObservable<Result<LobbyDto>> GetLobby();
        IObservable<Result<LobbyDto>> ParticipantJoinLobby(string code, bool crossplayEnabled);
        IObservable<Result> LeaveLobby(LeaveLobbyReason reason);
    }

    /// <summary>
    /// Keeps the player's private lobby. A refused join fails with the server's code; leaving broadcasts
    /// PrivateLobbyLeftEvent.
    /// </summary>
    public class LobbyService : ILobbyService
    {
        public LobbyDto Lobby { get; private set; }
        public bool IsInLobby => Lobby != null;

        public LobbyService()
        {
            CatapultServer.Instance.LobbyChanged += OnLobbyChanged;
        }

        public IObservable<Result<LobbyDto>> CreateLobby()
        {
            return Send(() => CatapultServer.Instance.CreateLobby(CatapultServices.PlayerId)).Do(KeepLobby);
        }

        public IObservable<Result<LobbyDto>> GetLobby()
        {
            // Needs a current Lobby, because Lobby.Id is read while the request is built.
            return Send(() => CatapultServer.Instance.GetLobby(CatapultServices.PlayerId, Lobby.Id)).Do(result =>
            {
                // Unlike KeepLobby, a failed refresh clears Lobby. IsInLobby then turns false and
                // every tracked member is reported as leaving.
                Lobby = result.IsSuccess ? result.Body : null;
                PartyStateManager.Instance.UpdateMembers(Lobby);
            });
        }

        public IObservable<Result<LobbyDto>> ParticipantJoinLobby(string code, bool crossplayEnabled)
        {
            // ContinueWith turns a refused join into an error: a failed Result becomes
            // Observable.Throw with an ErrorResultException that carries the request name and the
            // server's code. Subscribers therefore get OnError instead of a failed Result, and
            // KeepLobby only ever sees successes.
            return Send(() => CatapultServer.Instance.JoinLobby(CatapultServices.PlayerId, code, crossplayEnabled))
                .ContinueWith(result => result.IsSuccess
                    ? Observable.Return(result)
                    : Observable.Throw<Result<LobbyDto>>(new ErrorResultException(result, new Request("JoinLobby " + code), result.Error?.Details?.ServerCode)))
                .Do(KeepLobby);
        }

        public IObservable<Result> LeaveLobby(LeaveLobbyReason reason)
        {
            return Send(() => CatapultServer.Instance.LeaveLobby(CatapultServices.PlayerId, Lobby.Id, reason)).Do(result =>
            {
                if (result.IsSuccess)
                {
                    Lobby = null;
                    PartyStateManager.Instance.UpdateMembers(null);
                    Broadcaster.Instance.Broadcast(new PrivateLobbyLeftEvent());
                }
            });
        }

        private void KeepLobby(Result<LobbyDto> result)
        {
            if (result.IsSuccess)
            {
                Lobby = result.Body;
                PartyStateManager.Instance.UpdateMembers(Lobby);
            }
        }

        private void OnLobbyChanged(LobbyDto lobby)
        {
            // Updates for other lobbies are ignored, as are all updates while the player is in no
            // lobby.
            if (Lobby != null && lobby.Id == Lobby.Id)
            {
                // If the pushed lobby no longer lists this player, they are out, so Lobby is
                // cleared. For example, participants [a, b] without our id set Lobby to null.
                Lobby = lobby.Participants.Contains(CatapultServices.PlayerId) ? lobby : null;
                PartyStateManager.Instance.UpdateMembers(Lobby);
            }
        }

        private static IObservable<T> Send<T>(Func<IObservable<T>> request)
        {
            // The connection is checked when the method is called, not when the returned stream is
            // subscribed. The request is built only when the state is Connected.
            if (CatapultGatewayConnection.Instance.CurrentState != CatapultGatewayConnection.State.Connected)
            {
                return Observable.Throw<T>(new InvalidOperationException("Not connected to the backend"));
            }
            return request();
        }
    }
}
