using System.Collections;
using UnityEngine;

namespace NormelorUtility {
    public static class Utility {
        /// <summary>
        /// Takes the group's alpha to the target over the duration, in a coroutine run by mono.
        /// </summary>
        public static Coroutine FadeCanvasGroup(this CanvasGroup canvasGroup, float targetAlpha, float duration, MonoBehaviour mono) {
            return mono.StartCoroutine(Fade(canvasGroup, targetAlpha, duration));
        }

        private static IEnumerator Fade(CanvasGroup canvasGroup, float targetAlpha, float duration) {
            float startAlpha = canvasGroup.alpha;
            for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime) {
                canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
                yield return null;
            }
            canvasGroup.alpha = targetAlpha;
        }
    }
}
