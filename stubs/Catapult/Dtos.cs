// Stand-in for the game's backend (client protocol types): the data objects of the store, items, player and lobby modules.
using System.Collections.Generic;
using Catapult.Modules.Items.Protocol.Dtos;

namespace Catapult.Modules.Items.Protocol.Dtos
{
    public class ItemDto
    {
        public string Id { get; set; }
        public int Kudos { get; set; }
    }
}

namespace Catapult.Modules.Store.Protocol
{
    public class ProcessedDlcsDto
    {
        public List<ItemDto> ItemsAdded { get; set; }
        public List<ItemDto> ItemsRemoved { get; set; }
    }
}

namespace Catapult.Modules.Store.Protocol.Dtos
{
    public enum StoreCategory
    {
        Featured,
        Costumes,
        Currency
    }

    public class IapPaymentDto
    {
        public string IapId { get; set; }
    }

    public class PaymentOption
    {
    }

    public class SteamPaymentOption : PaymentOption
    {
        public ulong OrderId { get; set; }
        public ulong TransId { get; set; }
        public ulong SteamId { get; set; }
    }

    public class CompletedPurchaseDto
    {
    }
}

namespace Catapult.Modules.Store.Protocol.Commands.Purchase
{
    public class SteamTransactionResult
    {
        public ulong OrderId { get; set; }
        public ulong TransactionId { get; set; }
    }
}

namespace FallGuys.Player.Protocol.Client.Cosmetics
{
    public class LoadoutDto
    {
        public string CostumeTop { get; set; }
        public string CostumeBottom { get; set; }
        public string Colour { get; set; }
        public string Pattern { get; set; }
        public string Faceplate { get; set; }
    }

    public class CosmeticsCollectionDto
    {
        public List<string> Items { get; set; }
    }
}

namespace FallGuys.Player.Protocol.Client.Wallet
{
    public class WalletDto
    {
        public int Kudos { get; set; }
    }
}

namespace FallGuys.Lobby.Protocol.Client.Lobbies
{
    public class LobbyDto
    {
        public string Id { get; set; }
        public List<string> Participants { get; set; }
        public bool Closed { get; set; }
    }

    public enum LeaveLobbyReason
    {
        ManualLeave,
        Kicked
    }
}
