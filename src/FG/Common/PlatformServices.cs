/*
 * Declares what a platform layer must supply. It must supply services with setup and teardown, an
 * identity that yields the credential provider used to log in to the backend, a native store that
 * exposes its transaction processor, and anti-cheat that reports whether online play is allowed.
 * AntiCheatError pairs a message with a flag for whether to localise it.
 */
using System;
using Catapult.Credentials;
using Catapult.Modules.Store.Protocol.Dtos;
using FG.Common.CMS;
using FGClient.CatapultServices;
using UniRx;

namespace FG.Common.PlatformServices
{
    public interface IService
    {
        void Initialize();
        void Shutdown();
    }

    public interface IIdentityProvider
    {
        string DisplayName { get; set; }
        void Shutdown();
        LoginCredential.ICredentialProvider CreateCredentialProvider();
    }

    public interface INativeStore
    {
        bool ShouldRestorePurchases { get; set; }
        IStoreTransactionProcessor IapTransactionProcessor { get; }
        void OpenOverlayToStore();
        void OpenOverlayToStoreCategory(StoreCategory category);
        /// <summary>
        /// The result carries only Unit, so a caller learns that restoring finished or failed, not
        /// what was restored.
        /// </summary>
        IObservable<Unit> RestorePurchases();
    }

    public interface IAntiCheatClientService
    {
        event Action<bool> OnAllowOnlinePlayChanged;
        bool LoadingModule { get; }
        bool AllowOnlinePlay { get; }
        AntiCheatError ErrorMessage { get; }
        void ConnectToGameServer();
        void DisconnectFromGameServer();
    }

    public class AntiCheatError
    {
        /// <summary>
        /// A shared value for no error: an empty message that is not to be localised.
        /// </summary>
        public static readonly AntiCheatError None = new AntiCheatError("", false);

        public string Message { get; }
        public bool Localise { get; }

        public AntiCheatError(string message, bool localise)
        {
            Message = message;
            Localise = localise;
        }
    }
}

namespace FG.Common
{
    public interface IAchievements
    {
        void Initialize();
        void UnlockAchievement(Achievement achievement);
        void Update();
    }
}

namespace FG.Common.CMS
{
    public class Achievement
    {
        public string Id;
        public string SteamID;
    }
}
