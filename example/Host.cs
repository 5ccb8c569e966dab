// The console host: the part of the Unity player that runs the project here. It registers the scenes,
// loads scene 0 and reads one command a line; every verb is generic, what happens is the project's code.
using System;
using System.Globalization;
using System.Linq;
using FrostweepGames.Plugins.GoogleCloud.StreamingSpeechRecognition;
using MetaversePack.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Any argument equal to --mobile makes the player report a mobile platform. The loop stops at
    /// the end of input or once EngineHost.QuitRequested is set, and it checks that before each
    /// read, so no line is read after a quit request. The method returns 0 on both paths.
    /// </summary>
    public static int Main(string[] args)
    {
        Start(args.Contains("--mobile"));
        for (string line; !EngineHost.QuitRequested && (line = Console.ReadLine()) is not null;)
            Execute(line);
        return 0;
    }

    /// <summary>A fresh player with the scenes registered and scene 0 loaded.</summary>
    public static void Start(bool mobile = false)
    {
        // Reset comes first, so objects from an earlier Start do not reach the scene built below.
        // Two frames then pass before Start returns.
        EngineHost.Reset();
        Application.isMobilePlatform = mobile;
        Scenes.Register();
        SceneManager.LoadScene(0);
        EngineHost.Frame();
        EngineHost.Frame();
    }

    public static void Execute(string line)
    {
        // The line is split three ways. tokens are all the words, for numeric arguments. words has
        // at most three entries, so "type Canvas/AccessPanel/Email a b" gives the text "a b" with
        // its space. rest is everything after the verb.
        var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        var rest = line.Trim().Split(' ', 2).ElementAtOrDefault(1) ?? "";
        // Verbs whose argument is a path take the whole rest as that path, so "click Canvas/My
        // Button" finds "Canvas/My Button" and not just "Canvas/My".
        if (words[0] is "submit" or "click" or "enter" or "leave" or "hover" or "unhover" or "show" && rest != "") words = new[] { words[0], rest };
        // Numbers are parsed with the invariant culture, so "0.5" needs a dot whatever the
        // machine's locale. A missing or bad token throws, and the catch below reports it.
        float F(int i) => float.Parse(tokens[i], CultureInfo.InvariantCulture);
        try
        {
            switch (words[0])
            {
                // A type command without any text sets the field to empty.
                case "type": Find(words[1]).GetComponent<TMP_InputField>().text = words.ElementAtOrDefault(2) ?? ""; break;
                case "submit": var field = Find(words[1]).GetComponent<TMP_InputField>(); field.onSubmit.Invoke(field.text); break;
                case "click":
                    var button = Find(words[1]).GetComponent<Button>();
                    // The click fires only on an interactable button whose object is active in the
                    // hierarchy. Buttons in panels built inactive are refused until something
                    // activates them.
                    if (button.interactable && button.gameObject.activeInHierarchy) button.onClick.Invoke();
                    else Console.WriteLine($"{words[1]} can't be clicked now");
                    break;
                // Trigger messages carry the local player's collider. Without a local player,
                // LocalPlayer throws an ArgumentException, which the catch reports.
                case "enter": Find(words[1]).SendMessage("OnTriggerEnter", LocalPlayer()); break;
                case "leave": Find(words[1]).SendMessage("OnTriggerExit", LocalPlayer()); break;
                // Only four or more tokens give a vector: "press Move 0 1" sends (0, 1). With a
                // single number, as in "press Move 0.5", the number is ignored and the value is 1.
                case "press": InputAction.Press(tokens[1], tokens.Length > 3 ? new Vector2(F(2), F(3)) : 1f); break;
                case "release": InputAction.Release(words[1]); break;
                // The third token must be an integer. A position is read only when there are at
                // least five tokens; otherwise the default, zero, is sent.
                case "touch": Touch.Feed(tokens[1], int.Parse(tokens[2]), tokens.Length > 4 ? new Vector2(F(3), F(4)) : default); break;
                // Every pointer-enter handler on the object is called with a fresh, empty
                // PointerEventData. ScrollbarInfos is one such handler.
                case "hover": foreach (var h in Find(words[1]).GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(new PointerEventData()); break;
                case "unhover": foreach (var h in Find(words[1]).GetComponents<IPointerExitHandler>()) h.OnPointerExit(new PointerEventData()); break;
                case "say": GCStreamingSpeechRecognition.Hear(rest); break;
                case "wait": EngineHost.Run(F(1)); break;
                // With no path, Describe gets null and prints the whole scene.
                case "show": Console.Write(Show.Describe(words.Length > 1 ? Find(words[1]) : null)); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine($"Unknown command: {words[0]}"); break;
            }
        }
        catch (Exception e) when (e is NullReferenceException or IndexOutOfRangeException or FormatException or ArgumentException)
        {
            // Only these four exception types are reported. Any other exception leaves Execute,
            // and when Execute is called from Main, it leaves Main too.
            Console.WriteLine($"Can't do '{line.Trim()}': {e.Message}");
        }
    }

    /// <summary>A GameObject by path, e.g. Canvas/AccessPanel/Email, in the scene or kept across loads.</summary>
    public static GameObject Find(string path)
    {
        // The first path segment names a root object, and the first root with that name wins. The
        // rest is a Transform.Find path below it. For example, "Canvas/AccessPanel/Email" splits
        // into "Canvas" and "AccessPanel/Email".
        var parts = path.Split('/', 2);
        var root = EngineHost.Roots().FirstOrDefault(g => g.name == parts[0]) ?? throw new ArgumentException($"no object {path}");
        return (parts.Length == 1 ? root.transform : root.transform.Find(parts[1]) ?? throw new ArgumentException($"no object {path}")).gameObject;
    }

    /// <summary>
    /// The local player is tested with Unity's bool conversion, so a destroyed player also counts
    /// as missing.
    /// </summary>
    private static Collider LocalPlayer() =>
        Player.localPlayerInstance ? Player.localPlayerInstance.GetComponent<Collider>() : throw new ArgumentException("no local player in this scene");
}
