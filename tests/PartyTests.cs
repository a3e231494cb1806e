/*
 * These tests cover the main menu party codes popup against the in-process server.
 * OpenPopupSignedIn signs in, has the server create a second lobby for steam_2, opens the popup
 * and returns that lobby's code for later joins. Tests create, share, join and leave parties and
 * type codes. They trigger refusals through the server, or by calling the popup's private
 * join-error handler with crafted result codes. They then check the popup flags, the client's
 * lobby, the server's participant lists and the modal log lines.
 */
using System;
using Catapult.Network.Exceptions;
using Catapult.Network.Gateway;
using Catapult.Protocol;
using Catapult.Server;
using FallGuys.Lobby.Protocol.Client.Lobbies;
using FGClient;
using FGClient.CatapultServices;
using UnityEngine;
using Xunit;

public class PartyTests
{
    /// <summary>
    /// The popup is looked up again on each use, so this is null once the popup has closed.
    /// </summary>
    private static PartyCodesPopupViewModel Popup => Harness.Find<PartyCodesPopupViewModel>();

    private static string Me => CatapultGatewayConnection.Instance.PlayerId;

    private static string OpenPopupSignedIn()
    {
        Harness.Start("MainMenu");
        Harness.Type("wait 0.2");
        string code = null;
        // The subscription fills code when the reply arrives during the following waits. This
        // lobby belongs to steam_2, a player other than the signed-in one.
        CatapultServer.Instance.CreateLobby("steam_2").Subscribe(result => code = result.Body.Id);
        Harness.Type("click OnButtonPressed", "wait 0.05");
        return code;
    }

    private static void JoinAs(string playerId, string code)
    {
        CatapultServer.Instance.JoinLobby(playerId, code, true).Subscribe();
    }

    [Fact]
    public void CreateJoinAndLeaveThroughTheMainMenu()
    {
        string other = OpenPopupSignedIn();
        // A newly opened popup with no lobby is neither creating nor ready.
        Assert.False(Popup.CreatingOrGettingLobby || Popup.LobbyReady);

        Harness.Type("click OnCreateLobbyPressed", "wait 0.05");
        string mine = Popup.CurrentPartyCode;
        Assert.True(Popup.LobbyReady);
        // A party code is five upper-case letters or digits.
        Assert.Matches("^[A-Z0-9]{5}$", mine);
        // Copying puts the code on the system clipboard, and sharing writes the share-sheet text
        // to the log.
        Harness.Type("click OnPartyCodePressed", "click OnShareButtonPressed");
        Assert.Equal(mine, GUIUtility.systemCopyBuffer);
        Assert.True(Harness.Logged($"Share sheet: subject \"Party invite\", message \"Join my party with code {mine}\""));

        JoinAs("steam_3", mine);
        Harness.Type("wait 0.05");
        Assert.True(Popup.InPartyWithOthers && Popup.ShowLeaveButton);

        // The code is typed in lower case and still joins, since input is upper-cased. Joining
        // closes the popup and moves the player out of their own lobby, which leaves steam_3 there
        // alone.
        Harness.Type("type PartyCodeInput " + other.ToLower(), "click OnJoinPartyPressed", "wait 0.1");
        Assert.Null(Popup);
        Assert.Equal(other, CatapultServices.Instance.LobbyService.Lobby.Id);
        Assert.Equal(new[] { "steam_3" }, CatapultServer.Instance.PeekLobby(mine).Participants);

        // Reopening the popup while in a lobby shows that lobby's code and the leave button.
        Harness.Type("click OnButtonPressed", "wait 0.05");
        Assert.Equal(other, Popup.CurrentPartyCode);
        Assert.True(Popup.ShowLeaveButton);
        Harness.Type("click OnLeavePartyPressed", "wait 0.05");
        Assert.Null(Popup);
        Assert.False(CatapultServices.Instance.LobbyService.IsInLobby);
        // Leaving removes only this player, so the other lobby keeps its owner.
        Assert.Equal(new[] { "steam_2" }, CatapultServer.Instance.PeekLobby(other).Participants);
    }

    [Fact]
    public void TypedCodeIsUpperCasedAndValidAtFiveCharacters()
    {
        OpenPopupSignedIn();
        // Each tuple is the typed text and whether it should count as valid; only exactly five
        // characters is valid.
        Assert.All(new[] { ("abcd", false), ("abcde", true), ("abcdef", false) }, typed =>
        {
            Harness.Type("type PartyCodeInput " + typed.Item1);
            Assert.Equal(typed.Item1.ToUpper(), GameObject.Find("PartyCodeInput").GetComponent<UnityEngine.UI.InputField>().text);
            Assert.Equal(typed.Item2, Popup.CurrentCodeValid);
        });
    }

    [Fact]
    public void ServerRefusalsShowTheirMessages()
    {
        string code = OpenPopupSignedIn();
        // ZZZZZ matches no lobby, so the modal shows the upper-cased code and the join flag
        // clears.
        Harness.Type("type PartyCodeInput zzzzz", "click OnJoinPartyPressed", "wait 0.05");
        Assert.True(Harness.Logged("[Modal ErrorMessage] Could not join the party: No party with code ZZZZZ was found."));
        Assert.False(Popup.LobbyJoinInProgress);

        // Once the lobby is closed, the same code is refused as closed.
        CatapultServer.Instance.CloseLobby(code);
        Harness.Type("type PartyCodeInput " + code, "click OnJoinPartyPressed", "wait 0.05");
        Assert.True(Harness.Logged($"[Modal ErrorMessage] Could not join the party: The party {code} is closed."));

        string full = null;
        CatapultServer.Instance.CreateLobby("steam_4").Subscribe(result => full = result.Body.Id);
        Harness.Type("wait 0.02");
        // The owner plus three joiners fill the lobby, so a further join is refused and the popup
        // stays open.
        Array.ForEach(new[] { "steam_5", "steam_6", "steam_7" }, player => JoinAs(player, full));
        Harness.Type("type PartyCodeInput " + full, "click OnJoinPartyPressed", "wait 0.05");
        Assert.True(Harness.Logged($"[Modal ErrorMessage] Could not join the party: The party {full} is full."));
        Assert.NotNull(Popup);
    }

    [Fact]
    public void OtherServerCodesMapToTheirMessageOrNone()
    {
        OpenPopupSignedIn();
        Harness.Type("type PartyCodeInput abcde");
        // Each pair is a server result code and the expected message ending. An unknown code or no
        // code both fall back to "not valid", and 906000003 shows no modal at all.
        Assert.All(new (int?, string)[] { (906000014, "The party ABCDE is playing other content."), (906000018, "Parties are disabled for the party ABCDE."), (123, "The code ABCDE is not valid."), (null, "The code ABCDE is not valid."), (906000003, null) }, mapping =>
        {
            Harness.Logs.Clear();
            Result<LobbyDto> failed = Result.Failure<LobbyDto>("refused", mapping.Item1);
            // The private error handler is called directly, because these result codes are built
            // by the test rather than sent by the server.
            Harness.Call(Popup, "OnJoinLobbyError", new ErrorResultException(failed, new Request("join")));
            string modal = Harness.Logs.Find(line => line.StartsWith("[Modal"));
            Assert.Equal(mapping.Item2 == null ? null : "[Modal ErrorMessage] Could not join the party: " + mapping.Item2, modal);
        });
    }

    [Fact]
    public void FailedLeaveEndsTheJoinWithoutJoining()
    {
        string other = OpenPopupSignedIn();
        Harness.Type("click OnCreateLobbyPressed", "wait 0.05", "type PartyCodeInput " + other);
        string mine = Popup.CurrentPartyCode;

        // The server removes the player from their own lobby without telling the client, so the
        // later join fails at the point of leaving that lobby.
        CatapultServer.Instance.LeaveLobby(Me, mine, LeaveLobbyReason.Kicked).Subscribe();
        Harness.Type("click OnJoinPartyPressed", "wait 0.05");
        Assert.False(Popup.LobbyJoinInProgress);
        // A failed leave ends the join quietly: no modal appears and the player never enters the
        // other lobby.
        Assert.False(Harness.Logged("[Modal"));
        Assert.Equal(new[] { "steam_2" }, CatapultServer.Instance.PeekLobby(other).Participants);

        Harness.Type("click OnCreateLobbyPressed", "wait 0.05");
        // After disconnecting, pressing leave produces a modal naming the code typed earlier as
        // not valid.
        CatapultGatewayConnection.Instance.Disconnect();
        Harness.Type("click OnLeavePartyPressed", "wait 0.05");
        Assert.True(Harness.Logged($"[Modal ErrorMessage] Could not join the party: The code {other} is not valid."));
    }

    [Fact]
    public void CachedLobbyThatIsGoneShowsCreate()
    {
        OpenPopupSignedIn();
        Harness.Type("click OnCreateLobbyPressed", "wait 0.05", "click OnExitButtonPressed");
        // The player is kicked on the server while the popup is closed, so the client still holds
        // the lobby in its cache.
        CatapultServer.Instance.LeaveLobby(Me, CatapultServices.Instance.LobbyService.Lobby.Id, LeaveLobbyReason.Kicked).Subscribe();

        Harness.Type("click OnButtonPressed", "wait 0.05");
        // Reopening finds the cached lobby gone and offers to create one again.
        Assert.False(Popup.CreatingOrGettingLobby || Popup.LobbyReady);
    }
}
