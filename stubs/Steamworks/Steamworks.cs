// Stand-in for the Steamworks client API: a logged-on user, auth tickets, stats, overlay, DLC and microtransactions,
// with callbacks queued and delivered only by SteamAPI.RunCallbacks.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2
    }

    public enum EOverlayToStoreFlag
    {
        k_EOverlayToStoreFlag_None = 0
    }

    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString() => m_AppId.ToString();
    }

    public struct CSteamID
    {
        public ulong m_SteamID;

        public override string ToString() => m_SteamID.ToString();
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;

        public HAuthTicket(uint value)
        {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.Equals(b);
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => !a.Equals(b);
    }

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct MicroTxnAuthorizationResponse_t
    {
        public uint m_unAppID;
        public ulong m_ulOrderID;
        public byte m_bAuthorized;
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate _func;
        private bool _disposed;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }
            var callback = new Callback<T>(func);
            SteamStandIn.LiveCallbacks.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            _disposed = true;
            SteamStandIn.LiveCallbacks.Remove(this);
        }

        internal static void Dispatch(T param)
        {
            foreach (object live in SteamStandIn.LiveCallbacks.ToArray())
            {
                if (live is Callback<T> callback && !callback._disposed)
                {
                    callback._func(param);
                }
            }
        }
    }

    public static class SteamAPI
    {
        public static bool Init()
        {
            SteamStandIn.Initialized = true;
            return true;
        }

        // Delivers what was queued before this call, in order; anything queued meanwhile waits for the next call.
        public static void RunCallbacks()
        {
            if (!SteamStandIn.Initialized)
            {
                return;
            }
            List<Action> due = new List<Action>(SteamStandIn.Queue);
            SteamStandIn.Queue.Clear();
            foreach (Action deliver in due)
            {
                deliver();
            }
        }

        public static void Shutdown()
        {
            SteamStandIn.Initialized = false;
            SteamStandIn.Queue.Clear();
        }
    }

    public static class SteamUser
    {
        public static bool BLoggedOn() => SteamStandIn.Initialized && SteamStandIn.LoggedOn;

        public static CSteamID GetSteamID() => new CSteamID { m_SteamID = SteamStandIn.UserId };

        // The ticket is the user id (8 bytes, little-endian) then a 4-byte counter; a short buffer gets only the length.
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            pcbTicket = SteamStandIn.TicketLength;
            if (!BLoggedOn() || pTicket == null || Math.Min(cbMaxTicket, pTicket.Length) < SteamStandIn.TicketLength)
            {
                return HAuthTicket.Invalid;
            }
            // Steam's ticket is opaque signed data. This one carries the plain user id, so
            // SteamIdFromTicket can read it back with no check against Steam.
            uint counter = ++SteamStandIn.TicketCounter;
            BinaryPrimitives.WriteUInt64LittleEndian(new Span<byte>(pTicket, 0, 8), SteamStandIn.UserId);
            BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(pTicket, 8, 4), counter);
            var handle = new HAuthTicket(counter);
            SteamStandIn.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = handle, m_eResult = SteamStandIn.TicketFails ? EResult.k_EResultFail : EResult.k_EResultOK });
            return handle;
        }
    }

    public static class SteamUserStats
    {
        /// <summary>
        /// Unlike Steamworks, no UserStatsReceived_t callback is posted here. The call only records
        /// that stats count as requested once the user is logged on, and that flag stays set.
        /// </summary>
        public static bool RequestCurrentStats()
        {
            SteamStandIn.StatsRequested |= SteamUser.BLoggedOn();
            return SteamStandIn.StatsRequested;
        }

        public static bool SetAchievement(string pchName)
        {
            // Any non-empty name is accepted and nothing is recorded. Steamworks fails for a name
            // the app does not define.
            return SteamStandIn.StatsRequested && !string.IsNullOrEmpty(pchName);
        }

        /// <summary>
        /// Unlike Steamworks, no UserStatsStored_t callback is posted. The outcome is only the
        /// return value, which StoreStatsFails forces to false.
        /// </summary>
        public static bool StoreStats() => SteamStandIn.StatsRequested && !SteamStandIn.StoreStatsFails;
    }

    public static class SteamUtils
    {
        public static bool IsOverlayEnabled() => SteamStandIn.OverlayEnabled;
        public static bool IsSteamInBigPictureMode() => SteamStandIn.BigPictureMode;
        public static AppId_t GetAppID() => new AppId_t(SteamStandIn.AppId);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamStandIn.PersonaName;

        /// <summary>
        /// This only logs and, when the overlay is enabled and closed, posts an overlay-activated
        /// callback. No store page opens, whereas Steam shows the app's store page in the overlay.
        /// </summary>
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
            UnityEngine.Debug.Log($"[Steam] Overlay store page for app {nAppID} ({eFlag})");
            SteamStandIn.OpenOverlay();
        }
    }

    // Control of the stand-in for the host, the tests and the backend stand-in.
    public static class SteamStandIn
    {
        public static ulong UserId = 76561198000000001;
        public static string PersonaName = "Player";
        public static bool LoggedOn = true;
        public static bool OverlayEnabled = true;
        public static bool BigPictureMode = false;
        public static uint AppId = 1097150;
        public static bool StoreStatsFails = false;
        public static bool TicketFails = false;

        internal const int TicketLength = 12;
        internal static readonly List<Action> Queue = new List<Action>();
        internal static readonly List<object> LiveCallbacks = new List<object>();
        internal static bool Initialized;
        internal static bool StatsRequested;
        internal static uint TicketCounter;
        private static readonly SortedSet<uint> ownedDlc = new SortedSet<uint>();
        private static bool authorizeNext;

        public static bool OverlayOpen { get; private set; }

        public static IReadOnlyCollection<uint> OwnedDlc => new List<uint>(ownedDlc);

        public static void Reset()
        {
            UserId = 76561198000000001;
            PersonaName = "Player";
            LoggedOn = true;
            OverlayEnabled = true;
            BigPictureMode = false;
            AppId = 1097150;
            StoreStatsFails = TicketFails = false;
            Queue.Clear();
            LiveCallbacks.Clear();
            Initialized = StatsRequested = OverlayOpen = authorizeNext = false;
            TicketCounter = 0;
            ownedDlc.Clear();
        }

        public static void GrantDlc(uint appId) => ownedDlc.Add(appId);

        public static void RefundDlc(uint appId) => ownedDlc.Remove(appId);

        public static void AuthorizeNextPurchase() => authorizeNext = true;

        public static void CloseOverlay()
        {
            if (OverlayOpen)
            {
                OverlayOpen = false;
                Post(new GameOverlayActivated_t { m_bActive = 0 });
            }
        }

        // The order is shown in the overlay; outside Big Picture it is answered at once and the overlay closes.
        // In Big Picture (or with the overlay disabled) no answer comes.
        public static void BeginMicroTxn(ulong orderId)
        {
            UnityEngine.Debug.Log($"[Steam] Microtransaction order {orderId}");
            OpenOverlay();
            if (!OverlayOpen || BigPictureMode)
            {
                return;
            }
            Post(new MicroTxnAuthorizationResponse_t { m_unAppID = AppId, m_ulOrderID = orderId, m_bAuthorized = (byte)(authorizeNext ? 1 : 0) });
            authorizeNext = false;
            CloseOverlay();
        }

        public static ulong SteamIdFromTicket(byte[] ticket)
        {
            if (ticket == null || ticket.Length != TicketLength)
            {
                throw new ArgumentException("not a session ticket", nameof(ticket));
            }
            return BinaryPrimitives.ReadUInt64LittleEndian(ticket);
        }

        internal static void OpenOverlay()
        {
            if (OverlayEnabled && !OverlayOpen)
            {
                OverlayOpen = true;
                Post(new GameOverlayActivated_t { m_bActive = 1 });
            }
        }

        internal static void Post<T>(T param) => Queue.Add(() => Callback<T>.Dispatch(param));
    }
}
