using System;
using UnityEngine;

/// <summary>
/// The voice chat's microphone choice: tells the listeners which device the user picked.
/// </summary>
public class VoiceManager : MonoBehaviour
{
    public static event Action<string> MicrofoneUsed;

    public void UseMicrophone(string device)
    {
        MicrofoneUsed?.Invoke(device);
    }
}
