/*
 * Pointer enter records this object's Scrollbar in GamepadMenuInteractions.activeScrollbar.
 * Pointer exit sets it to null, even if another scrollbar was recorded since.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MetaversePack.Runtime {
    /// <summary>
    /// Tells GamepadMenuInteractions which scrollbar is under the pointer.
    /// </summary>
    [RequireComponent(typeof(Scrollbar))]
    public class ScrollbarInfos : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        public void OnPointerEnter(PointerEventData eventData) {
            GamepadMenuInteractions.activeScrollbar = GetComponent<Scrollbar>();
        }

        public void OnPointerExit(PointerEventData eventData) {
            GamepadMenuInteractions.activeScrollbar = null;
        }
    }
}
