/*
 * Resets the project's static state and the host before each test and wraps the host's text
 * command interface. The reset snapshot is taken once, when the class is first used. Scene adds
 * shortcuts for the active scene, the access-panel error text and a logged-in hub.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the host afresh for a test, with the project's static state as at start-up.</summary>
static class Play
{
    /// <summary>
    /// Captures every static field that is neither const nor readonly in the assembly holding
    /// Painting, skipping open generic types because their static fields cannot be read without
    /// type arguments.
    /// </summary>
    private static readonly Dictionary<FieldInfo, object> initial = typeof(Painting).Assembly.GetTypes()
        .Where(t => !t.ContainsGenericParameters)
        .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        .Where(f => !f.IsLiteral && !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));

    public static void Start(bool mobile = false)
    {
        foreach (var (field, value) in initial)
        {
            (value as IList)?.Clear();
            field.SetValue(null, value);
        }
        Host.Start(mobile);
        // Runs 0.1 s of engine time so start-up code finishes before the test acts.
        EngineHost.Run(0.1f);
    }

    public static void Do(params string[] lines)
    {
        foreach (var line in lines) Host.Execute(line);
    }

    public static T Get<T>(string path) => Host.Find(path).GetComponent<T>();

    public static string Text(string path) => Get<TMPro.TMP_Text>(path).text;

    /// <summary>
    /// Login presses submit on the nickname field instead of clicking Continue, then waits 1 s,
    /// long enough to reach the hub.
    /// </summary>
    public static void Login(string email = "mario@rossi.it", string nickname = "Mario") => Do(
        $"type Canvas/AccessPanel/Email {email}", $"type Canvas/AccessPanel/Nickname {nickname}",
        "submit Canvas/AccessPanel/Nickname", "wait 1");
}

static class Scene
{
    public static int ActiveIndex => UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex;
    public static string Error => Play.Text("Canvas/AccessPanel/Error/Text");

    /// <summary>Logged in, in the hub world.</summary>
    public static void Hub(bool mobile = false)
    {
        Play.Start(mobile);
        Play.Login();
    }
}
