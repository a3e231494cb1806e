// Stand-in for the game's backend server, in process: per-player items, loadout, Kudos and DLC; lobbies; Steam orders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Catapult.Credentials;
using Catapult.Modules.Items.Protocol.Dtos;
using Catapult.Modules.Store.Protocol;
using Catapult.Modules.Store.Protocol.Commands.Purchase;
using Catapult.Network.Gateway;
using Catapult.Protocol;
using FallGuys.Lobby.Protocol.Client.Lobbies;
using FallGuys.Player.Protocol.Client.Cosmetics;
using FallGuys.Player.Protocol.Client.Wallet;
using Steamworks;
using UnityEngine;

namespace Catapult.Server
{
    public class CatapultServer
    {
        private const int NotLoggedIn = 401, Forbidden = 403, UnknownProduct = 404;
        private const int LobbyNotFound = 906000000, LobbyFull = 906000005, LobbyClosed = 906000006;
        private const int MaxParticipants = 4, DlcKudos = 500;
        private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly string[] Catalogue = { "kudos_1000", "season_pass" };
        private static CatapultServer _instance;

        private readonly Dictionary<string, Player> _players = new Dictionary<string, Player>();
        private readonly Dictionary<string, Lobby> _lobbies = new Dictionary<string, Lobby>();
        private readonly System.Random _random = new System.Random(1);
        private ulong _nextOrderId = 1000, _nextTransactionId = 700000;

        public static CatapultServer Instance => _instance ?? (_instance = new CatapultServer());

        public event Action<LobbyDto> LobbyChanged;

        // Drops all players, lobbies and orders; the client connection goes back to Disconnected.
        public static void Reset()
        {
            _instance = null;
            CatapultGatewayConnection.Existing?.Disconnect();
        }

        public IObservable<Result<string>> Login(LoginCredential credential)
        {
            return Reply(() =>
            {
                if (credential == null || credential.CredentialTypeId != "SteamSignIn")
                {
                    return Result.Failure<string>("Unsupported credential type " + credential?.CredentialTypeId, NotLoggedIn);
                }
                ulong steamId;
                try
                {
                    steamId = SteamStandIn.SteamIdFromTicket(Convert.FromHexString(credential.Value ?? ""));
                }
                catch (Exception)
                {
                    steamId = 0;
                }
                if (steamId == 0)
                {
                    return Result.Failure<string>("Invalid Steam ticket", NotLoggedIn);
                }
                string playerId = "steam_" + steamId;
                GetPlayer(playerId);
                return Result.Success(playerId);
            });
        }

        public IObservable<Result<LobbyDto>> CreateLobby(string playerId)
        {
            return Reply(playerId, player =>
            {
                LeaveAll(playerId);
                string code;
                do
                {
                    code = new string(Enumerable.Range(0, 5).Select(_ => CodeChars[_random.Next(CodeChars.Length)]).ToArray());
                }
                while (_lobbies.ContainsKey(code));
                Lobby lobby = new Lobby { Id = code };
                lobby.Participants.Add(playerId);
                _lobbies[code] = lobby;
                Changed(lobby);
                return Result.Success(lobby.Dto());
            });
        }

        public IObservable<Result<LobbyDto>> GetLobby(string playerId, string lobbyId) => Reply(playerId, player =>
            Find(lobbyId)?.Participants.Contains(playerId) == true ? Result.Success(Find(lobbyId).Dto()) : Result.Failure<LobbyDto>("Lobby not found: " + lobbyId, LobbyNotFound));

        public IObservable<Result<LobbyDto>> JoinLobby(string playerId, string code, bool crossplay)
        {
            return Reply(playerId, player =>
            {
                Lobby lobby = Find(code);
                if (lobby == null)
                {
                    return Result.Failure<LobbyDto>("Lobby not found: " + code, LobbyNotFound);
                }
                if (lobby.Participants.Contains(playerId))
                {
                    return Result.Success(lobby.Dto());
                }
                if (lobby.Closed)
                {
                    return Result.Failure<LobbyDto>("Lobby closed: " + lobby.Id, LobbyClosed);
                }
                if (lobby.Participants.Count >= MaxParticipants)
                {
                    return Result.Failure<LobbyDto>("Lobby full: " + lobby.Id, LobbyFull);
                }
                LeaveAll(playerId);
                lobby.Participants.Add(playerId);
                Changed(lobby);
                return Result.Success(lobby.Dto());
            });
        }

        // The reply carries the lobby as it is after the leave (no participants when it was removed).
        public IObservable<Result> LeaveLobby(string playerId, string lobbyId, LeaveLobbyReason reason)
        {
            return Reply(playerId, player =>
            {
                Lobby lobby = Find(lobbyId);
                if (lobby == null || !lobby.Participants.Contains(playerId))
                {
                    return Result.Failure<LobbyDto>("Not in lobby: " + lobbyId, LobbyNotFound);
                }
                Debug.Log($"[Server] {playerId} leaves lobby {lobby.Id} ({reason})");
                Remove(lobby, playerId);
                return Result.Success(lobby.Dto());
            });
        }

        // Tests: later joins are refused.
        public bool CloseLobby(string code)
        {
            Lobby lobby = Find(code);
            if (lobby != null)
            {
                lobby.Closed = true;
            }
            return lobby != null;
        }

        public LobbyDto PeekLobby(string code) => Find(code)?.Dto();

        public IObservable<Result<LoadoutDto>> GetLoadout(string playerId) => Reply(playerId, player => Result.Success(Loadout(Slots(player.Loadout))));

        public IObservable<Result<CosmeticsCollectionDto>> GetCosmeticsCollection(string playerId) =>
            Reply(playerId, player => Result.Success(new CosmeticsCollectionDto { Items = new List<string>(player.Items) }));

        public IObservable<Result<WalletDto>> GetWallet(string playerId) => Reply(playerId, player => Result.Success(new WalletDto { Kudos = player.Kudos }));

        // Grants the Steam-owned DLC not granted yet and takes back the granted DLC Steam no longer owns.
        public IObservable<Result<ProcessedDlcsDto>> CheckSteamDlcAndRefunds(string playerId)
        {
            return Reply(playerId, player =>
            {
                HashSet<uint> owned = new HashSet<uint>(SteamStandIn.OwnedDlc);
                ProcessedDlcsDto processed = new ProcessedDlcsDto { ItemsAdded = new List<ItemDto>(), ItemsRemoved = new List<ItemDto>() };
                foreach (uint appId in owned.Except(player.Dlc).OrderBy(a => a).ToList())
                {
                    ItemDto item = DlcItem(appId);
                    player.Dlc.Add(appId);
                    player.Items.Add(item.Id);
                    player.Kudos += item.Kudos;
                    processed.ItemsAdded.Add(item);
                }
                foreach (uint appId in player.Dlc.Except(owned).OrderBy(a => a).ToList())
                {
                    ItemDto item = DlcItem(appId);
                    player.Dlc.Remove(appId);
                    player.Items.Remove(item.Id);
                    player.Kudos -= item.Kudos;
                    if (Slots(player.Loadout).Contains(item.Id))
                    {
                        player.Loadout = DefaultLoadout();
                    }
                    processed.ItemsRemoved.Add(item);
                }
                return Result.Success(processed);
            });
        }

        public IObservable<Result<SteamTransactionResult>> InitSteamTransaction(string playerId, string iapId, ulong steamId)
        {
            return Reply(playerId, player =>
            {
                if (!Catalogue.Contains(iapId))
                {
                    return Result.Failure<SteamTransactionResult>("Unknown product: " + iapId, UnknownProduct);
                }
                if (playerId != "steam_" + steamId)
                {
                    return Result.Failure<SteamTransactionResult>("Steam id does not match the player", Forbidden);
                }
                SteamTransactionResult transaction = new SteamTransactionResult { OrderId = _nextOrderId++, TransactionId = _nextTransactionId++ };
                // Deferred after the reply, so Steam starts the order as the reply is delivered.
                EngineLoop.Defer(() => SteamStandIn.BeginMicroTxn(transaction.OrderId));
                return Result.Success(transaction);
            });
        }

        private IObservable<Result<T>> Reply<T>(string playerId, Func<Player, Result<T>> work) =>
            Reply(() => string.IsNullOrEmpty(playerId) ? Result.Failure<T>("Not logged in", NotLoggedIn) : work(GetPlayer(playerId)));

        // Cold: the work runs at subscribe time; the reply comes on the next frame unless the subscription was disposed.
        private static IObservable<Result<T>> Reply<T>(Func<Result<T>> work)
        {
            return Observable.Create<Result<T>>(observer =>
            {
                BooleanDisposable subscription = new BooleanDisposable();
                Result<T> result = null;
                EngineLoop.Defer(() =>
                {
                    if (!subscription.IsDisposed)
                    {
                        observer.OnNext(result);
                        observer.OnCompleted();
                    }
                });
                result = work();
                return subscription;
            });
        }

        private Player GetPlayer(string playerId)
        {
            if (!_players.TryGetValue(playerId, out Player player))
            {
                player = new Player { Loadout = DefaultLoadout() };
                player.Items.AddRange(Slots(player.Loadout));
                _players[playerId] = player;
            }
            return player;
        }

        private Lobby Find(string code) => code != null && _lobbies.TryGetValue(code.Trim().ToUpperInvariant(), out Lobby lobby) ? lobby : null;

        private void LeaveAll(string playerId)
        {
            foreach (Lobby lobby in _lobbies.Values.Where(l => l.Participants.Contains(playerId)).ToList())
            {
                Remove(lobby, playerId);
            }
        }

        private void Remove(Lobby lobby, string playerId)
        {
            lobby.Participants.Remove(playerId);
            if (lobby.Participants.Count == 0)
            {
                _lobbies.Remove(lobby.Id);
            }
            Changed(lobby);
        }

        private void Changed(Lobby lobby)
        {
            LobbyDto snapshot = lobby.Dto();
            EngineLoop.Defer(() => LobbyChanged?.Invoke(snapshot));
        }

        private static ItemDto DlcItem(uint appId) => new ItemDto { Id = "dlc_" + appId, Kudos = DlcKudos };

        private static LoadoutDto DefaultLoadout() => Loadout("top_default", "bottom_default", "colour_default", "pattern_default", "faceplate_default");

        private static LoadoutDto Loadout(params string[] s) => new LoadoutDto { CostumeTop = s[0], CostumeBottom = s[1], Colour = s[2], Pattern = s[3], Faceplate = s[4] };

        private static string[] Slots(LoadoutDto l) => new[] { l.CostumeTop, l.CostumeBottom, l.Colour, l.Pattern, l.Faceplate };

        private class Player
        {
            public readonly List<string> Items = new List<string>();
            public readonly HashSet<uint> Dlc = new HashSet<uint>();
            public LoadoutDto Loadout;
            public int Kudos;
        }

        private class Lobby
        {
            public readonly List<string> Participants = new List<string>();
            public string Id;
            public bool Closed;

            public LobbyDto Dto() => new LobbyDto { Id = Id, Participants = new List<string>(Participants), Closed = Closed };
        }
    }
}
