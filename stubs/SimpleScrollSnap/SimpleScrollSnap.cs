// Stand-in for the SimpleScrollSnap asset: panels are the children of Content; the current panel is
// kept so that it can be shown.
using UnityEngine;

namespace DanielLochner.Assets.SimpleScrollSnap
{
    public class SimpleScrollSnap : MonoBehaviour
    {
        public RectTransform Content;
        public int CurrentPanel { get; private set; }
        public int NumberOfPanels => Content.childCount;

        /// <summary>Removed at once from Content, destroyed at the end of the frame.</summary>
        public void Remove(int index)
        {
            var panel = Content.GetChild(index).gameObject;
            panel.transform.SetParent(null);
            Destroy(panel);
            CurrentPanel = System.Math.Min(CurrentPanel, System.Math.Max(0, NumberOfPanels - 1));
        }

        public void AddToBack(GameObject panel) => Instantiate(panel, Content);

        public void GoToNextPanel() => CurrentPanel = NumberOfPanels == 0 ? 0 : (CurrentPanel + 1) % NumberOfPanels;

        public override string ToString() =>
            NumberOfPanels == 0 ? "no panels" : $"panel {CurrentPanel + 1} of {NumberOfPanels}: {Content.GetChild(CurrentPanel).GetComponentInChildren<UnityEngine.UI.Image>(true)}";
    }
}
