/*
 * Start asks the server, through a web call, for the brushes of the active scene's venue.
 * LoadLocalHistory replaces the strokes from JSON of the form {"history": [...]}. The History
 * wrapper exists because JsonUtility cannot parse a top-level array.
 */
using System;
using System.Collections.Generic;
using MetaversePack.Runtime;
using UnityEngine;

/// <summary>
/// The venue's painting: its brush history comes from the web server.
/// </summary>
public class Painting : MonoBehaviour
{
    [Serializable]
    public class Stroke
    {
        public Vector2[] points;
        public Color colour;
        public float width;
    }

    [Serializable]
    private class History
    {
        public List<Stroke> history = new List<Stroke>();
    }

    public List<Stroke> history = new List<Stroke>();

    private void Start()
    {
        ConnectionStabilizer.instance.WebRpcCall("GetBrushesFromSede",
            new Dictionary<string, object> { { "sede", ConnectionStabilizer.activeSceneName } });
    }

    public void LoadLocalHistory(string json)
    {
        history = JsonUtility.FromJson<History>(json).history;
        Debug.Log($"Painting: {history.Count} strokes loaded");
    }
}
