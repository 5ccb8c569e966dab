/*
 * The avatar URL is kept under one PlayerPrefs key. IsAvatarLinked is false when the key is absent
 * or its value is empty, so storing an empty URL unlinks the avatar.
 */
using UnityEngine;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The URL of the player's avatar, kept in PlayerPrefs.
    /// </summary>
    public static class AvatarLoaderUtility {
        public static readonly string defaultAvatarUrl = "https://www.metaverse-server.example/avatars/default.glb";

        private const string PLAYER_PREFS_AVATAR_URL_KEY = "AvatarURL";

        public static bool IsAvatarLinked(out string url) {
            url = PlayerPrefs.GetString(PLAYER_PREFS_AVATAR_URL_KEY, "");
            return !string.IsNullOrEmpty(url);
        }

        public static void SetNewAvatarURL(string url) {
            PlayerPrefs.SetString(PLAYER_PREFS_AVATAR_URL_KEY, url);
        }
    }
}
