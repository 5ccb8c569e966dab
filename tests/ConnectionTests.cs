/*
 * Drives ConnectionStabilizer from a loaded hub, or from Play.Start followed by Play.Login, and
 * checks what a player sees: web RPC answers reaching a named callback, RPC errors and Photon
 * disconnect causes sending the player back to scene 0 with a message, rejoining or recreating a
 * room after a client timeout, the merge of own classroom lists, and loading of the venue's brush
 * history. The tests advance time with "wait" steps through Play.Do and assert only afterwards, so
 * replies and reconnections have time to arrive. Several tests change shared state such as
 * PlayerPrefs, the server registry or ConnectionStabilizer's static fields.
 */
using System.Collections.Generic;
using MetaversePack.Runtime;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class ConnectionTests
{
    /// <summary>
    /// Target of the callback passed by name: the test gives WebRpcCall the method name and this
    /// instance, then reads answer, which keeps the last dictionary handed to OnResult.
    /// </summary>
    public class Receiver
    {
        public Dictionary<string, object> answer;
        public void OnResult(Dictionary<string, object> parameters) => answer = parameters;
    }

    /// <summary>
    /// Builds a dictionary from alternating keys and values, so Params("query", "SELECT 1") gives
    /// one entry; a repeated key keeps its last value, and an odd count fails on pairs[i + 1].
    /// </summary>
    private static Dictionary<string, object> Params(params object[] pairs)
    {
        var d = new Dictionary<string, object>();
        for (var i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }

    [Fact]
    public void WebRpcIsAnsweredAndItsCallbackInvoked()
    {
        Scene.Hub();
        var receiver = new Receiver();
        // This first call names no callback, so the receiver must end up with the second call's
        // query and not this one's.
        ConnectionStabilizer.instance.WebRpcCall("sqlexecute", Params("query", "SELECT 0"));
        ConnectionStabilizer.instance.WebRpcCall("sqlexecute", Params("query", "SELECT 1"), true, nameof(Receiver.OnResult), receiver);
        Play.Do("wait 0.1");
        Assert.Equal("SELECT 1", receiver.answer["query"]);
        // The answer carries more than the sent parameters: a prefix and an int requestId. Once
        // both calls are answered, the callback queue must be empty.
        Assert.Equal("ITSTour_", receiver.answer["prefix"]);
        Assert.IsType<int>(receiver.answer["requestId"]);
        Assert.Empty(ConnectionStabilizer.WebRpcRequestCallbackQueue);
        // Deleting the local user's row must end the session: the player is back in scene 0 and
        // disconnected.
        ConnectionStabilizer.instance.WebRpcCall("DeleteUserRow", Params("userId", PhotonNetwork.UserId));
        Play.Do("wait 0.1");
        Assert.Equal(0, Scene.ActiveIndex);
        Assert.False(PhotonNetwork.IsConnected);
    }

    [Theory]
    [InlineData(2, "Token non valido")]
    [InlineData(3, "Permessi non validi")]
    [InlineData(4, "Username non valido")]
    [InlineData(-1, "")]
    [InlineData(32744, "")]
    public void RepeatedWebRpcErrorsDisconnectWithTheirMessage(int code, string message)
    {
        Scene.Hub();
        // Code 4 is provoked by an empty nickname and is sent once. Code 2 is the only case whose
        // third argument is false, and -1 is provoked by an unknown RPC name. Every code except 4
        // is sent eleven times, 0.02 s apart.
        if (code == 4) PhotonNetwork.NickName = "";
        // The last case runs with the web server marked unreachable. Like -1, it must end with an
        // empty error message.
        Servers.Registry.WebServerReachable = code != 32744;
        for (var i = 0; i < (code == 4 ? 1 : 11); i++)
        {
            // The client must still be connected before each call, so the disconnect may only come
            // after the loop.
            Assert.True(PhotonNetwork.IsConnected);
            ConnectionStabilizer.instance.WebRpcCall(code == -1 ? "Unknown" : "DeleteUserRow", Params("userId", "0"), code != 2);
            Play.Do("wait 0.02");
        }
        Play.Do("wait 0.5");
        Assert.Equal(0, Scene.ActiveIndex);
        Assert.False(PhotonNetwork.IsConnected);
        Assert.Equal(message, Scene.Error);
    }

    [Theory]
    [InlineData(DisconnectCause.DnsExceptionOnConnect, "Non è possibile raggiungere il server. (Probabilmente la connessione a internet è assente)")]
    [InlineData(DisconnectCause.ServerTimeout, "Il server non è al momento disponibile, ti invitiamo a riprovare più tardi")]
    [InlineData(DisconnectCause.Exception, "Non è possibile raggiungere il server.")]
    [InlineData(DisconnectCause.MaxCcuReached, "Errore indefinito. (MaxCcuReached)")]
    public void DisconnectCausesShowTheirMessageOnTheLoginScreen(DisconnectCause cause, string message)
    {
        Scene.Hub();
        PhotonNetwork.Drop(cause);
        Play.Do("wait 0.1");
        Assert.Equal(0, Scene.ActiveIndex);
        Assert.Equal(message, Scene.Error);
        // Clearing the shown error and dropping the connection a second time checks that the
        // message is written again, not left over from the first drop.
        Play.Get<TMPro.TMP_Text>("Canvas/AccessPanel/Error/Text").text = "";
        PhotonNetwork.Drop(cause);
        Play.Do("wait 0.1");
        Assert.Equal(message, Scene.Error);
    }

    [Fact]
    public void TimedOutClientRejoinsItsRoomOrRecreatesIt()
    {
        Scene.Hub();
        // A remote player who joins must show up in playerList, and must be removed from it when
        // they leave.
        PhotonNetwork.RemotePlayer("Luca", true);
        Play.Do("wait 0.05");
        Assert.Equal("Luca", Assert.Single(ConnectionStabilizer.playerList).NickName);
        PhotonNetwork.RemotePlayer("Luca", false);
        Play.Do("wait 0.05");
        Assert.Empty(ConnectionStabilizer.playerList);
        // After a client timeout the client must be back in HubWorld within 0.5 s without any call
        // from the test.
        PhotonNetwork.Drop(DisconnectCause.ClientTimeout);
        Play.Do("wait 0.5");
        Assert.Equal(ClientState.Joined, PhotonNetwork.NetworkClientState);
        Assert.Equal("HubWorld", PhotonNetwork.CurrentRoom.Name);
        PhotonNetwork.Disconnect();
        Play.Do("wait 11");
        // A client timeout reported after a full disconnect must recreate the room, with the local
        // player alone in it.
        ConnectionStabilizer.instance.OnDisconnected(DisconnectCause.ClientTimeout);
        Play.Do("wait 1");
        Assert.Equal("HubWorld", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
        PhotonNetwork.Disconnect();
        Play.Do("wait 11");
        // With an active scene name that leads nowhere, the same path must end disconnected with
        // the "Connessione scaduta" error.
        ConnectionStabilizer.activeSceneName = "Nowhere";
        ConnectionStabilizer.instance.OnDisconnected(DisconnectCause.ClientTimeout);
        Play.Do("wait 1");
        Assert.Equal("Connessione scaduta", ConnectionStabilizer.errorText);
        Assert.False(PhotonNetwork.IsConnected);
    }

    [Fact]
    public void OwnClassroomsMergeBothSourcesAndRecordNumericRooms()
    {
        Play.Start();
        PlayerPrefs.SetString("OwnClassrooms", "12;34");
        PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "OwnClassrooms", new[] { "34", "56" } } });
        Play.Login();
        // The prefs hold 12;34 and the player property holds 34 and 56. The property's entries
        // come first, then only prefs entries not already listed, giving 34, 56, 12.
        Assert.Equal(new[] { "34", "56", "12" }, ConnectionStabilizer_ITSTour.GetOwnRoomsList());
        var classroom = ScriptableObject.CreateInstance<InfoSede>();
        classroom.bundleName = "78";
        ConnectionStabilizer.LoadLevel(new RedirectRoomInfo("78", classroom));
        Play.Do("wait 1");
        Assert.Equal("78", PhotonNetwork.CurrentRoom.Name);
        // Entering the numeric room 78 must append it to both stores: the prefs string becomes
        // "34;56;12;78" and the property array gets the same four entries.
        Assert.Equal("34;56;12;78", PlayerPrefs.GetString("OwnClassrooms"));
        Assert.Equal(new[] { "34", "56", "12", "78" }, PhotonNetwork.LocalPlayer.CustomProperties["OwnClassrooms"]);
    }

    [Fact]
    public void BrushHistoryOfTheCurrentVenueIsLoadedAndAnotherVenuesIgnored()
    {
        Scene.Hub();
        var painting = Play.Get<Painting>("Painting");
        // The hub's painting starts with two strokes from the current venue; the second has width
        // 0.05, and the first stroke's second point is (0.4, 0.5).
        Assert.Equal(2, painting.history.Count);
        Assert.Equal(0.05f, painting.history[1].width);
        Assert.Equal(new Vector2(0.4f, 0.5f), painting.history[0].points[1]);
        // Asking for another venue's brushes must leave the history at two strokes.
        ConnectionStabilizer.instance.WebRpcCall("GetBrushesFromSede", Params("sede", "Auditorium"));
        Play.Do("wait 0.1");
        Assert.Equal(2, painting.history.Count);
    }
}
