/*
 * Backs the party code popup: the main menu button opens it, and the popup view model asks the
 * lobby service whether the player already has a lobby, then shows either that lobby's id as the
 * code or a create button. Every state change is written to a property and announced with
 * RaisePropertyChanged under the property's exact name, so a renamed property needs its string
 * changed too. Joining takes the typed code, leaves the current lobby first if there is one, and
 * on failure maps a server code to a localised error modal. SetData subscribes to party membership
 * and lobby-left events and Cleanup removes those same handlers, so the two calls must be paired.
 */
using System;
using Catapult.Protocol;
using Catapult.Network.Exceptions;
using FG.Common;
using FG.Common.ViewModels;
using FallGuys.Lobby.Protocol.Client.Lobbies;
using FGClient.CatapultServices;
using MIVAREX.Utility;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace FGClient
{
    /// <summary>
    /// Awake sets the flag false and announces it, and nothing here sets it true; the press handler
    /// opens the popup by its prefab name regardless of the flag.
    /// </summary>
    public class PartyCodeMainMenuButtonViewModel : Rennelor.Tools.MVVM.ViewModel
    {
        [SerializeField]
        [DefaultToFirstInstance(typeof(LocalisedStrings))]
        private LocalisedStrings _localisedStrings = null;

        public bool ShowPartyCodePopupButton { get; private set; }

        void Awake()
        {
            ShowPartyCodePopupButton = false;
            RaisePropertyChanged("ShowPartyCodePopupButton");
        }

        public void OnButtonPressed()
        {
            Singleton<GlobalGameStateClient>.Instance.ScreenManager.ShowPopup<PartyCodesPopupViewModel>("Prefab_UI_Party_Code_Popup");
        }
    }

    public class PartyCodesPopupViewModel : PopupViewModel
    {
        [SerializeField]
        private InputField _partyCodeInputField = null;

        [SerializeField]
        [DefaultToFirstInstance(typeof(LocalisedStrings))]
        private LocalisedStrings _localisedStrings = null;

        public bool LobbyReady { get; private set; }
        public bool CreatingOrGettingLobby { get; private set; }
        public string PartyCodeTitle { get; private set; }
        public string CurrentPartyCode { get; private set; }
        public string JoinPartyTitle { get; private set; }
        public string InputBoxText { get; private set; }
        public bool InPartyWithOthers { get; private set; }
        public bool CurrentCodeValid { get; private set; }
        public bool LobbyJoinInProgress { get; private set; }
        public bool ShowLeaveButton { get; private set; }

        /// <summary>
        /// Holds the uppercased text last read from the input field; it is the code sent on join
        /// and the format argument of error messages, and stays empty until the field changes or is
        /// confirmed.
        /// </summary>
        private string _inputPartyCode = "";
        /// <summary>
        /// A code counts as valid only at exactly this length; its characters are not checked.
        /// </summary>
        private const int kValidPartyCodeLength = 5;

        private ILobbyService _lobbyService;

        void Awake()
        {
            // Cached once here; the lobby check, join and leave entry points skip their work when
            // it is null.
            _lobbyService = FGClient.CatapultServices.CatapultServices.Instance.LobbyService;             
        }

        public override void SetData(object data)
        {
            // Puts the popup into its loading state and starts the lobby check; the outcome
            // arrives through Subscribe callbacks, so the code or create button may appear after
            // SetData returns.
            GetOrShowLobbyButton();

            JoinPartyTitle = _localisedStrings.GetString("custom_lobby_join_lobby_enter_text");
            InputBoxText = _localisedStrings.GetString("party_code_enter_code_here");
            LobbyJoinInProgress = false;
            ShowLeaveButton = PartyStateManager.Instance.IsInPartyWithOthers();

            RaisePropertyChanged("JoinPartyTitle");
            RaisePropertyChanged("InputBoxText");
            RaisePropertyChanged("LobbyJoinInProgress");
            RaisePropertyChanged("ShowLeaveButton");

            // Cleanup removes these registrations; without it the handlers stay registered after
            // the popup closes.
            if (PartyStateManager.Instance != null)
            {
                PartyStateManager.Instance.OnPlayerJoinedOrLeft += OnPlayerEnteredOrLeftLobby;
            }
            if (Events.Broadcaster.Instance != null)
            {
                Events.Broadcaster.Instance.Register<FG.Common.PrivateLobbyLeftEvent>(OnLeaveParty);
            }
        }

        private void GetOrShowLobbyButton()
        {
            LobbyReady = false;
            CreatingOrGettingLobby = true;
            PartyCodeTitle = _localisedStrings.GetString("private_lobbies_creating_lobby");

            RaisePropertyChanged("LobbyReady");
            RaisePropertyChanged("CreatingOrGettingLobby");
            RaisePropertyChanged("PartyCodeTitle");

            // NOTE: check if player is in a lobby. Display code if they are, or a create button if they're not
            if (_lobbyService != null)
            {
                // A null cached Lobby means no lobby is known locally, so the create button shows
                // without a server call; otherwise GetLobby asks the server before the code is
                // shown.
                if (_lobbyService.Lobby != null)
                {
                    _lobbyService.GetLobby().Subscribe(OnPlayerLobbyExistsCheckComplete, OnPlayerLobbyExistsCheckError);
                }
                else
                {
                    DisplayCreateLobbyButton();
                }
            }
        }

        /// <summary>
        /// A failed result, or a successful one with no body, falls back to the create button; only
        /// a returned lobby leads to DisplayPartyCode, which reads the id from the service's Lobby
        /// rather than from this result.
        /// </summary>
        private void OnPlayerLobbyExistsCheckComplete(Result<LobbyDto> result)
        {
            if (result.IsSuccess)
            {
                if (result.Body == null)
                {
                    DisplayCreateLobbyButton();
                }
                else
                {
                    DisplayPartyCode();
                }
            }
            else
            {
                DisplayCreateLobbyButton();
            }
        }

        private void OnPlayerLobbyExistsCheckError(Exception e)
        {
            DisplayCreateLobbyButton();
        }

        /// <summary>
        /// Both flags false with an empty title is the no-lobby state that offers the create
        /// button; it is also the fallback after lobby check and creation errors.
        /// </summary>
        private void DisplayCreateLobbyButton()
        {
            LobbyReady = false;
            CreatingOrGettingLobby = false;
            PartyCodeTitle = "";
            RaisePropertyChanged("LobbyReady");
            RaisePropertyChanged("CreatingOrGettingLobby");
            RaisePropertyChanged("PartyCodeTitle");
        }

        public void OnCreateLobbyPressed()
        {
            PartyCodeTitle = _localisedStrings.GetString("private_lobbies_creating_lobby");
            CreatingOrGettingLobby = true;
            RaisePropertyChanged("PartyCodeTitle");
            RaisePropertyChanged("CreatingOrGettingLobby");
            SendCreateLobbyCommand();
        }

        private void SendCreateLobbyCommand()
        {
            _lobbyService.CreateLobby().Subscribe(OnLobbyCreationComplete, OnLobbyCreationError);
        }

        private void OnLobbyCreationComplete(Result<LobbyDto> result)
        {
            if (result.IsSuccess)
            {
                DisplayPartyCode();
            }
        }

        private void OnLobbyCreationError(Exception e)
        {
            Debug.LogError("Couldn't create Lobby! Error: " + e.Message);
            DisplayCreateLobbyButton();
        }

        /// <summary>
        /// Takes the code from the service's current Lobby id, so that Lobby must be set by the
        /// time a check or create succeeds; InPartyWithOthers is sampled here and then kept current
        /// by OnPlayerEnteredOrLeftLobby.
        /// </summary>
        private void DisplayPartyCode()
        {
            CurrentPartyCode = _lobbyService.Lobby.Id;
            PartyCodeTitle = _localisedStrings.GetString("party_code_header");
            CreatingOrGettingLobby = false;
            LobbyReady = true;
            InPartyWithOthers = PartyStateManager.Instance.IsInPartyWithOthers();

            RaisePropertyChanged("CurrentPartyCode");
            RaisePropertyChanged("PartyCodeTitle");
            RaisePropertyChanged("CreatingOrGettingLobby"); 
            RaisePropertyChanged("LobbyReady");
            RaisePropertyChanged("InPartyWithOthers");
        }

        public override void Cleanup()
        {
            if (PartyStateManager.Instance != null)
            {
                PartyStateManager.Instance.OnPlayerJoinedOrLeft -= OnPlayerEnteredOrLeftLobby;
            }

            if (Events.Broadcaster.Instance != null)
            {
                Events.Broadcaster.Instance.Deregister<FG.Common.PrivateLobbyLeftEvent>(OnLeaveParty);
            }
        }

        /// <summary>
        /// Recomputes membership from PartyStateManager instead of the event arguments, so the
        /// leave button shows exactly when the player shares the party with others.
        /// </summary>
        private void OnPlayerEnteredOrLeftLobby(PartyStateManager.MemberDetails memberDetails, PartyPlatformServiceBase.MemberLoginState loginState)
        {
            InPartyWithOthers = PartyStateManager.Instance.IsInPartyWithOthers();
            ShowLeaveButton = InPartyWithOthers;
            RaisePropertyChanged("InPartyWithOthers");
            RaisePropertyChanged("ShowLeaveButton");
        }

        private void OnLeaveParty(PrivateLobbyLeftEvent e)
        {
            InPartyWithOthers = false;
            ShowLeaveButton = false;
            RaisePropertyChanged("InPartyWithOthers");
            RaisePropertyChanged("ShowLeaveButton");
        }

        public void OnPartyCodePressed()
        {
            MobileNativeUtils.CopyTextToClipboard(CurrentPartyCode);
        }

        public void OnShareButtonPressed()
        {
            MobileNativeUtils.OpenNativeSharingUI(_localisedStrings.GetString("party_codes_mobile_share_message", CurrentPartyCode),
                _localisedStrings.GetString("party_codes_mobile_share_subject"));
        }

        public void OnInputFieldChanged(string inputString)
        {
            UpdatePartyCodeValidity();
        }

        /// <summary>
        /// Returns without change when no input field is assigned. Otherwise it rewrites the field
        /// in upper case before reading it, so typing ab12c leaves AB12C in both the field and
        /// _inputPartyCode with CurrentCodeValid true, while abcd gives length 4 and false.
        /// </summary>
        private void UpdatePartyCodeValidity()
        {
            if (_partyCodeInputField == null) return;

            _partyCodeInputField.text = _partyCodeInputField.text.ToUpper();
            _inputPartyCode = _partyCodeInputField.text;
            CurrentCodeValid = _inputPartyCode.Length == kValidPartyCodeLength;
            RaisePropertyChanged("CurrentCodeValid");
        }

        public void OnPartyCodeInputConfirmed(string inputString)
        {
            UpdatePartyCodeValidity();
        }

        /// <summary>
        /// LobbyJoinInProgress blocks repeat presses until a completion or error callback clears
        /// it. When already in a lobby the player leaves it first and the join is sent from
        /// OnLeavePartyForJoinComplete; otherwise the join goes out at once. The press does not
        /// check CurrentCodeValid itself.
        /// </summary>
        public void OnJoinPartyPressed()
        {
            if (_lobbyService != null && !LobbyJoinInProgress)
            {
                if (_lobbyService.IsInLobby)
                {
                    SendLeaveLobbyCommand(LeaveLobbyReason.ManualLeave)
                        .Subscribe(OnLeavePartyForJoinComplete, OnLeavePartyForJoinError);
                }
                else
                {
                    SendJoinLobbyCommand();
                }

                LobbyJoinInProgress = true;                    
                RaisePropertyChanged("LobbyJoinInProgress");
            }
        }

        private IObservable<Result> SendLeaveLobbyCommand(LeaveLobbyReason leaveLobbyReason)
        {
            return _lobbyService.LeaveLobby(leaveLobbyReason);
        }

        /// <summary>
        /// After a successful leave the popup drops to the create-button state before sending the
        /// join, so the old code is no longer shown; a failed leave result only clears the
        /// in-progress flag, with no message.
        /// </summary>
        private void OnLeavePartyForJoinComplete(Result result)
        {
            if (result.IsSuccess)
            {
                DisplayCreateLobbyButton();
                SendJoinLobbyCommand();
            }                
            else
            {
                LobbyJoinInProgress = false;
                RaisePropertyChanged("LobbyJoinInProgress");
            }
        }

        private void OnLeavePartyForJoinError(Exception e)
        {
            LobbyJoinInProgress = false;
            RaisePropertyChanged("LobbyJoinInProgress");
            ShowLobbyConnectionErrorMessage(e);
        }

        /// <summary>
        /// Shows a modal only when a message key results: the server code is pulled from the
        /// exception, mapped to a localised key, and the typed code is passed as the format
        /// argument.
        /// </summary>
        private void ShowLobbyConnectionErrorMessage(Exception e)
        {
            int? serverCode = TryGetServerCodeFromException(e);
            string concatenatedErrorString = GetErrorMessageString(serverCode);

            if (!String.IsNullOrEmpty(concatenatedErrorString))
            {
                Singleton<GlobalGameStateClient>.Instance.ScreenManager.TryShowModalMessage(
                    new TryShowModalMessageEvent()
                    {
                        ModalType = UIModalMessage.ModalType.ErrorMessage,
                        Title = _localisedStrings.GetString("lobby_error_title"),
                        Message = _localisedStrings.GetString(concatenatedErrorString, _inputPartyCode),
                    });
            }
        }

        /// <summary>
        /// No server code maps to the generic invalid-code key. A listed code selects its own key,
        /// but the cases that only break return an empty string, so no modal appears for them; any
        /// unlisted code falls to the generic key. For example, 906000005 gives the party-full key,
        /// while 906000012 gives an empty string.
        /// </summary>
        private string GetErrorMessageString(int? serverCode)
        {
            string errorString = "";

            if (serverCode != null)
            {
                switch (serverCode)
                {
                    case 906000000: // ParticipantNotFound
                        errorString = "party_code_error_msg_party_not_found";
                        break;

                    case 906000003:
                        break;

                    case 906000005: // ParticipantLimitReached
                        errorString = "party_code_error_msg_party_full";
                        break;

                    case 906000006: // LobbyClosed
                        errorString = "party_code_error_msg_party_closed";
                        break;

                    case 906000007: // InvalidContentSelection
                        break;

                    case 906000012: // NoLobby
                        break;

                    case 906000014: // ContentMismatch
                        errorString = "party_code_error_msg_content_mismatch";
                        break;

                    case 906000018: // CrossPlayParticipantCountExceeded
                        errorString = "party_code_error_msg_parties_disabled";
                        break;

                    case 906000020: // OfflinePlayerJoining
                        break;

                    default:
                        errorString = "party_code_invalid_message";
                        break;
                }

                return errorString;
            }
            else
            {
                return "party_code_invalid_message";
            }
        }

        /// <summary>
        /// Reads ServerCode from an ErrorResultException directly and, when that is null, reads it
        /// by reflection from a Result&lt;T&gt; result's Error details. Any exception on that path,
        /// such as GetGenericTypeDefinition throwing for a non-generic type or a null Error, is
        /// logged as a warning and leaves the code null. Other exception types return null, which
        /// maps to the generic message.
        /// </summary>
        private int? TryGetServerCodeFromException(Exception error)
        {
            int? serverCode = (error as ErrorResultException)?.ServerCode;
            if (error is ErrorResultException errorResultException && !serverCode.HasValue)
            {
                try
                {
                    // Hack: try to get the server code from the response Result
                    var resultType = errorResultException.Result.GetType();
                    if (resultType.GetGenericTypeDefinition() == typeof(Result<>))
                    {
                        var serverError = resultType.GetProperty(nameof(Result.Error)).GetValue(errorResultException.Result, null) as Catapult.Protocol.Internal.ErrorDescription;
                        serverCode = serverError.Details.ServerCode;
                    }
                }
// Fallback in case of exceptions if Catapult changes the implementation
#pragma warning disable CS0168
                catch (Exception getDetailCodeError)
                {
                    Debug.LogWarning($"[StatePrivateLobby] Failed to get server code from {nameof(ErrorResultException)} with request id {errorResultException.Request?.GetRequestId()}. Error: {getDetailCodeError}");
                }
#pragma warning restore CS0168
            }
                        
            return serverCode;
        }

        /// <summary>
        /// Sends whatever _inputPartyCode holds at call time together with the current crossplay
        /// matchmaking setting.
        /// </summary>
        private void SendJoinLobbyCommand()
        {
            bool crossplayEnabled = Singleton<GlobalGameStateClient>.Instance.IsCrossplayMatchmakingEnabled();
            _lobbyService.ParticipantJoinLobby(_inputPartyCode, crossplayEnabled).Subscribe(OnLobbyJoinComplete, OnJoinLobbyError);
        }

        /// <summary>
        /// A successful join closes the popup through OnExitButtonPressed; either way the
        /// in-progress flag is cleared, and a failed result shows no message here, unlike
        /// OnJoinLobbyError.
        /// </summary>
        private void OnLobbyJoinComplete(Result<LobbyDto> result)
        {
            if (result.IsSuccess)
            {
                InPartyWithOthers = true;
                RaisePropertyChanged("InPartyWithOthers");
                OnExitButtonPressed();
            }

            LobbyJoinInProgress = false;
            RaisePropertyChanged("LobbyJoinInProgress");
        }

        private void OnJoinLobbyError(Exception e)
        {
            LobbyJoinInProgress = false;
            RaisePropertyChanged("LobbyJoinInProgress");
            ShowLobbyConnectionErrorMessage(e);
        }

        /// <summary>
        /// Does nothing when not in a lobby. Errors reuse OnLeavePartyForJoinError, which clears
        /// the join flag and shows the error modal; a successful leave hides the leave button and
        /// closes the popup.
        /// </summary>
        public void OnLeavePartyPressed()
        {
            if (_lobbyService != null && _lobbyService.IsInLobby)
            {
                SendLeaveLobbyCommand(LeaveLobbyReason.ManualLeave).Subscribe(OnLeavePartyComplete, OnLeavePartyForJoinError);
            }
        }

        private void OnLeavePartyComplete(Result result)
        {
            if (result.IsSuccess)
            {
                ShowLeaveButton = false;
                RaisePropertyChanged("ShowLeaveButton");
                OnExitButtonPressed();
            }
        }

        public void OnExitButtonPressed()
        {
            OnClose();
        }
    }
}
