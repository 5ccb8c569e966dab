/*
 * Asset describing one infobox: its title, its text or video URL, and the images that a loader
 * shows in a carousel.
 */
using UnityEngine;

namespace MetaversePack.Runtime {
    [CreateAssetMenu(fileName = "InfoboxData", menuName = "ScriptableObjects/InfoboxData", order = 2)]
    public class InfoboxData : ScriptableObject {
        public enum BoxType {
            Info,
            Video
        };

        public BoxType boxType;
        public string title;
        [TextArea]
        public string description;

        [Header("Media")]
        public Sprite[] descriptionImages;

        [Header("VideoBox")]
        public string videoUrl;
    }
}
