/*
 * Keeps the member ids of the player's lobby. Whenever LobbyService hands it a lobby, it compares
 * the two lists and raises one event per member who left or joined.
 */
using System;
using System.Collections.Generic;
using FallGuys.Lobby.Protocol.Client.Lobbies;
using FG.Common;

namespace FGClient
{
    /// <summary>
    /// Follows the members of the player's lobby and tells when one joins or leaves.
    /// </summary>
    public class PartyStateManager
    {
        public class MemberDetails
        {
            public string PlayerId;
        }

        private static PartyStateManager _instance;
        private readonly List<string> _members = new List<string>();

        public static PartyStateManager Instance => _instance ?? (_instance = new PartyStateManager());

        public event Action<MemberDetails, PartyPlatformServiceBase.MemberLoginState> OnPlayerJoinedOrLeft;

        public bool IsInPartyWithOthers()
        {
            // The list includes the player, as the lobby's participants do, so 0 or 1 members
            // gives false.
            return _members.Count > 1;
        }

        public void UpdateMembers(LobbyDto lobby)
        {
            // A null lobby counts as empty, so every tracked member is reported as leaving.
            List<string> current = lobby?.Participants ?? new List<string>();
            // Leavers are reported before joiners: tracked [a, b] and current [b, c] give
            // LoggedOut for a, then LoggedIn for c. FindAll returns a new list, so removing from
            // _members inside the loop does not disturb the iteration.
            foreach (string left in _members.FindAll(id => !current.Contains(id)))
            {
                _members.Remove(left);
                OnPlayerJoinedOrLeft?.Invoke(new MemberDetails { PlayerId = left }, PartyPlatformServiceBase.MemberLoginState.LoggedOut);
            }
            foreach (string joined in current.FindAll(id => !_members.Contains(id)))
            {
                _members.Add(joined);
                OnPlayerJoinedOrLeft?.Invoke(new MemberDetails { PlayerId = joined }, PartyPlatformServiceBase.MemberLoginState.LoggedIn);
            }
        }
    }
}
