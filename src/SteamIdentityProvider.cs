/*
 * Supplies the Steam persona name as the display name, plus a credential provider that logs in
 * with a Steam auth session ticket. The provider requests a ticket into a byte buffer and waits
 * for Steam's ticket response for that handle. It then hex-encodes the ticket bytes into a
 * "SteamSignIn" credential and caches it, so later calls return the credential immediately.
 */
using System;
using System.Text;
using Catapult.Credentials;
using FG.Common;
using FG.Common.PlatformServices;
using Steamworks;
using UniRx;

public class SteamIdentityProvider : IIdentityProvider
{
    public string DisplayName
    {
        get => SteamFriends.GetPersonaName();
        // Assignments are ignored; the name is always read from Steam.
        set
        {
            
        }
    }

    public void Shutdown()
    {
    }

    public LoginCredential.ICredentialProvider CreateCredentialProvider()
    {
        return new SteamCredentialProvider();
    }

    private class SteamCredentialProvider : LoginCredential.ICredentialProvider
    {
        private Callback<GetAuthSessionTicketResponse_t> _authTokenCallback;
        private const int _maxTicketLength = 1024;
        private byte[] _authTicketBuffer = new byte[_maxTicketLength];
        private uint _authTicketLength;        
        /// <summary>
        /// Sized to 1024 characters, but hex needs two characters per byte, so the builder grows
        /// for tickets over 512 bytes.
        /// </summary>
        private StringBuilder _sb = new StringBuilder(_maxTicketLength);
        private Callback<GetAuthSessionTicketResponse_t> _handleGetAuthSessionTicketResponse;
        private LoginCredential _cachedCredential;
        
        public bool CanBeCached => true;

        public IObservable<LoginCredential> GetCredential()
        {
            if (_cachedCredential != null)
            {
                return Observable.Return(_cachedCredential);
            }
            
            // The subscription callback reads this variable when Steam responds, so it sees the
            // handle assigned further down, including a handle from the retry.
            HAuthTicket authTicket = HAuthTicket.Invalid;
            
            // The callback is registered only on subscription, while the ticket is requested right
            // away, so a response arriving before subscription is not observed. Each subscription
            // has its own callback, unregistered when it ends; responses to other tickets are skipped.
            var credentialObservable = Observable.Create<LoginCredential>(observer =>
            {
                _handleGetAuthSessionTicketResponse = Callback<GetAuthSessionTicketResponse_t>.Create(r =>
                {
                    if (r.m_hAuthTicket != authTicket)
                    {
                        return;
                    }

                    if (r.m_eResult != EResult.k_EResultOK)
                    {
                        observer.OnError(new System.Exception("GetAuthSessionTicket failed: " + r.m_eResult));
                        return;
                    }

                    _cachedCredential = HandleAuthTokenReceived(r);
                    observer.OnNext(_cachedCredential);
                    observer.OnCompleted();
                });

                return _handleGetAuthSessionTicketResponse;
            });

            authTicket = SteamUser.GetAuthSessionTicket(_authTicketBuffer, _authTicketBuffer.Length,
                out _authTicketLength);

            // Example: with the 1024-byte buffer, a reported length of 1500 allocates a 1500-byte
            // buffer and requests a new ticket, whose handle replaces the first.
            if (_authTicketLength > _authTicketBuffer.Length)
            {
                _authTicketBuffer = new byte[_authTicketLength];
                authTicket = SteamUser.GetAuthSessionTicket(_authTicketBuffer, _authTicketBuffer.Length,
                    out _authTicketLength);
            }

            // This failure throws synchronously from GetCredential rather than arriving as an
            // observable error.
            if (authTicket == HAuthTicket.Invalid)
            {
                throw new System.Exception("GetAuthSessionTicket failed");
            }

            return credentialObservable;
        }

        private LoginCredential HandleAuthTokenReceived(GetAuthSessionTicketResponse_t response)
        {
            _sb.Clear();

            // Only the first _authTicketLength bytes are filled, so only those are encoded, each
            // as two uppercase hex digits, for example 0x0A becomes "0A".
            for (var i = 0; i < _authTicketLength; i++)
            {
                _sb.AppendFormat("{0:X2}", _authTicketBuffer[i]);
            }
                
            var authTicketHex = _sb.ToString();

            return new LoginCredential
            {
                CredentialTypeId = "SteamSignIn",
                Value = authTicketHex
            };
        }

        public void OnAccountCreated(LoginCredential credential)
        {

        }
    }
}
