/*
 * Extends the connection stabilizer to load painting history from a WebRPC response. It also
 * tracks the numeric rooms this player created, keeping the list both in a Photon player custom
 * property and in PlayerPrefs under the same key.
 */
using System.Collections.Generic;
using System.Linq;
using MetaversePack.Runtime;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class ConnectionStabilizer_ITSTour : ConnectionStabilizer
{
    public static string          PLAYER_PREFS_OWN_CLASSROOMS { get; private set; } = "OwnClassrooms";

    /// <summary>
    /// Acts only when the name matches case-insensitively, the scene matches and data is present.
    /// The data is wrapped as a "history" field, so data [a,b] becomes {"history":[a,b]} for the
    /// first Painting found.
    /// </summary>
    protected override void GetBrushFromSedeResponse(WebRpcResponse webRpcResponse)
    {
        if (webRpcResponse.Name.ToLower() == "getbrushesfromsede"              &&
            webRpcResponse.Parameters["sede"].ToString() == activeSceneName &&
            webRpcResponse.Parameters["data"] != null)
        {
            FindObjectOfType<Painting>().LoadLocalHistory($"{{\"history\":{webRpcResponse.Parameters["data"]}}}");
        }
    }

    public override void OnCreatedRoom()
    {
        base.OnCreatedRoom();

        // Only rooms whose name parses as an int are recorded as own rooms.
        if (int.TryParse(PhotonNetwork.CurrentRoom.Name, out _))
        {
            var temporaryList = GetOwnRoomsList();
            temporaryList.Add(PhotonNetwork.CurrentRoom.Name);
            UpdateOwnRoomsList(temporaryList);
        }
    }

    
    /// <summary>
    /// Merges the property array and the PlayerPrefs string, then removes duplicates. For example,
    /// a property of ["12","34"] and prefs of "34;56" give ["12","34","56"].
    /// </summary>
    public static List<string> GetOwnRoomsList()
    {
        List<string> tempList = new List<string>();
        if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(PLAYER_PREFS_OWN_CLASSROOMS))
        {
            tempList.AddRange((string[]) PhotonNetwork.LocalPlayer.CustomProperties[PLAYER_PREFS_OWN_CLASSROOMS]);
        }

        if (PlayerPrefs.HasKey(PLAYER_PREFS_OWN_CLASSROOMS))
        {
            tempList.AddRange(PlayerPrefs.GetString(PLAYER_PREFS_OWN_CLASSROOMS).Split(";"));
        }

        return tempList.Distinct().ToList();
    }

    /// <summary>
    /// Writes both stores: the property as a string array and PlayerPrefs as one semicolon-joined
    /// string, which is the format GetOwnRoomsList splits.
    /// </summary>
    public static void UpdateOwnRoomsList(List<string> roomList)
    {
        var roomListString = string.Join(";", roomList);

        var localPlayer = PhotonNetwork.LocalPlayer;
        var customProperties = new ExitGames.Client.Photon.Hashtable();
        customProperties.Add(PLAYER_PREFS_OWN_CLASSROOMS, roomList.ToArray());
        localPlayer.SetCustomProperties(customProperties);
        PlayerPrefs.SetString(PLAYER_PREFS_OWN_CLASSROOMS, roomListString);
    }
}
