/*
 * Holds client-wide objects on a singleton component that survives scene loads: a ScreenManager, a
 * ClientNetworkManager and the player profile, all made in Awake. ScreenManager registers for
 * TryShowModalMessageEvent when it is built and deregisters when this component is destroyed. Its
 * modal handler localises title and message when a LocalisedStrings object exists and writes the
 * result to the log. The analytics helper reads the wallet that the wallet service cached.
 */
using System.Collections.Generic;
using CatapultAnalyticsClient.RewardAnalyticsData;
using Events;
using FG.Common;
using FG.Common.ViewModels;
using MIVAREX.Utility;
using UnityEngine;

namespace FGClient
{
    /// <summary>
    /// The client's game-wide state: its screens, its connection to a game server and the player's profile.
    /// </summary>
    public class GlobalGameStateClient : Singleton<GlobalGameStateClient>
    {
        [SerializeField]
        private bool _crossplayMatchmakingEnabled = true;

        public ScreenManager ScreenManager { get; private set; }
        public ClientNetworkManager NetworkManager { get; private set; }
        public PlayerProfile PlayerProfile { get; private set; }

        private void Awake()
        {
            // The object is kept across scene loads, so the managers made below last as long as
            // the game does.
            DontDestroyOnLoad(gameObject);
            ScreenManager = new ScreenManager();
            NetworkManager = new ClientNetworkManager();
            PlayerProfile = new PlayerProfile();
        }

        private void OnDestroy()
        {
            // Releases the modal registration taken in ScreenManager's constructor.
            ScreenManager.Shutdown();
        }

        public bool IsCrossplayMatchmakingEnabled()
        {
            return _crossplayMatchmakingEnabled;
        }
    }

    public class PlayerProfile
    {
        public CustomisationSelections CustomisationSelections { get; set; } = new CustomisationSelections();
    }

    /// <summary>
    /// Shows popups from their prefabs and modal messages; with no renderer a modal is written to the log.
    /// </summary>
    public class ScreenManager
    {
        private readonly List<PopupViewModel> _popups = new List<PopupViewModel>();
        private readonly EventSystem.Handle _modalHandle;

        public ScreenManager()
        {
            _modalHandle = Broadcaster.Instance.Register<TryShowModalMessageEvent>(TryShowModalMessage);
        }

        public void Shutdown()
        {
            Broadcaster.Instance.Deregister(_modalHandle);
        }

        public T ShowPopup<T>(string prefabName) where T : PopupViewModel
        {
            // Resources.Load gives null for a missing prefab, and Instantiate then throws, so
            // prefabName must name a loadable T.
            T popup = Object.Instantiate(Resources.Load<T>(prefabName));
            _popups.Add(popup);
            popup.SetData(null);
            return popup;
        }

        public void ClosePopup(PopupViewModel popup)
        {
            // Only popups shown through this manager are cleaned up and destroyed. Any other popup
            // is ignored, and a second close of the same popup does nothing.
            if (_popups.Remove(popup))
            {
                popup.Cleanup();
                Object.Destroy(popup.gameObject);
            }
        }

        public void TryShowModalMessage(TryShowModalMessageEvent evt)
        {
            // The strings object is looked up for each message, so one loaded later is still used.
            // With none, the raw keys are logged.
            LocalisedStrings strings = Object.FindObjectOfType<LocalisedStrings>();
            string title = strings != null ? strings.GetString(evt.Title) : evt.Title;
            string message = strings != null ? strings.GetString(evt.Message) : evt.Message;
            Debug.Log($"[Modal {evt.ModalType}] {title}: {message}");
        }
    }

    public static class AnalyticsUtilsClient
    {
        /// <summary>
        /// The player's currencies as the wallet service last fetched them.
        /// </summary>
        public static RewardCurrencies GetCurrenciesOfPlayer()
        {
            // Uses the cached Wallet rather than a fresh fetch. Until GetWallet has succeeded,
            // Wallet is null and Kudos reads 0.
            return new RewardCurrencies { Kudos = CatapultServices.CatapultServices.Instance.PlayerWalletService.Wallet?.Kudos ?? 0 };
        }
    }

    /// <summary>
    /// The crash and failure reporter. There is no report server here, so a report is logged.
    /// </summary>
    public class BacktraceManager
    {
        public static BacktraceManager BacktraceInstance { get; } = new BacktraceManager();

        public void SendForFailedRequest(string request, System.Exception exception, List<string> attachments, Dictionary<string, string> attributes)
        {
            // Logs the request and the exception's message, or "no exception" when the exception
            // is null.
            Debug.LogError($"[Backtrace] Failed request {request}: {exception?.Message ?? "no exception"}");
        }
    }
}
