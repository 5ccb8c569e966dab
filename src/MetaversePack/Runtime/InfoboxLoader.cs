using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DanielLochner.Assets.SimpleScrollSnap;
using UnityEngine.Video;

namespace MetaversePack.Runtime {
    public class InfoboxLoader : MonoBehaviour {
        public GameObject infoboxPanelColliderVR;

        [Header("Oculus Data")]
        [Header("Data")]
        [SerializeField] private InfoboxData infoboxData;

        [Header("Graphic components")]
        public TMP_Text title;
        public TMP_Text description;
        [SerializeField] private VideoPlayer videoPlayer;
        [SerializeField] private SimpleScrollSnap scrollPanel;
        [Header("")]
        [SerializeField] private Animator animator;

        [Tooltip("Solo per PC")]
        [field: SerializeField] public CanvasGroup hintButtonCG { get; private set; }

        [Header("Parent Objects")]
        [SerializeField] private GameObject buttonInteractionPanel;
        [SerializeField] private CanvasGroup infoboxPanel;

        public GameObject imagePrefab;

        public Button closeButton;

        [HideInInspector] public bool isOpen = false;

        // Internal variables
        private Transform cameraTransform;
        private float timer;
        private float closeTimer;

        private static RenderTexture renderTexture;

        private void Awake() {
            // A copy placed on the "Interaction" layer strips its loader, animator and button
            // collider. Every copy then moves to Default.
            if (gameObject.layer == LayerMask.NameToLayer("Interaction"))
            {
                Destroy(GetComponent<InfoboxLoader>());
                Destroy(GetComponent<Animator>());
                Destroy(GetComponentInChildren<Button>().GetComponent<BoxCollider>());
            }
            gameObject.layer = LayerMask.NameToLayer("Default");
        }

        protected virtual void Start() {
            
        }

        /// <summary>
        /// Auto-advances to the next image every 5 seconds, but only for open Info boxes with more
        /// than one image.
        /// </summary>
        private void Update() {
            // Automatically swaps images if an infobox is open
            // and if the box only includes images
            if (isOpen && scrollPanel.Content.transform.childCount > 1 && infoboxData && infoboxData.boxType == InfoboxData.BoxType.Info) {
                timer += Time.deltaTime;

                if (timer > 5f) {
                    scrollPanel.GoToNextPanel();
                    timer = 0f;
                }
            }
        }

        /*
        -------------- InfoBox -------------
        * This function loads in the infobox, when this gets
        * trigger by another script it takes that first gameobject
        * in that script has to have infobox_trigger script with its SO
        */
        internal void LoadInfobox(InfoboxData infoboxData, InfoboxTrigger infoboxTrigger) {
            // Update reads the open box's data from the field
            this.infoboxData = infoboxData;
            // Assign the function to the close button delegate
            closeButton.onClick.RemoveAllListeners();
            // Listeners are cleared first so closing one box never also fires the previous box's
            // handlers.
            closeButton.onClick.AddListener(infoboxTrigger.CloseInfobox);

            // If the selected infobox box is of type video
            if (infoboxData.boxType == InfoboxData.BoxType.Video) {
                videoPlayer.transform.parent.gameObject.SetActive(true);
                description.transform.parent.gameObject.SetActive(false);

                CreateAndAssignRenderTexture(infoboxData);

                // Stop the video on the close button delegate
                closeButton.onClick.AddListener(videoPlayer.Stop);
            }
            else { // If the selected infobox box is of type info
                videoPlayer.transform.parent.gameObject.SetActive(false);
                description.transform.parent.gameObject.SetActive(true);

                description.text = infoboxData.description.Replace("\r", "");

                // Resetting
                while (scrollPanel.NumberOfPanels > 0)
                    scrollPanel.Remove(0);

                foreach (Sprite image in infoboxData.descriptionImages) {
                    // Assign texture to imagePrefab prefab
                    imagePrefab.transform.GetChild(0).gameObject.GetComponent<Image>().sprite = image;

                    scrollPanel.AddToBack(imagePrefab);
                }
                timer = 0f;
            }

            title.text = infoboxData.title.Replace("\r", "");
        }

        private void CreateAndAssignRenderTexture(InfoboxData infoboxData) {
            // The previous video's texture is destroyed first.
            if (renderTexture)
                Destroy(renderTexture);
            renderTexture = null;
            // A new 1280×720 texture with a 24-bit depth buffer is made on each video open.
            renderTexture = new RenderTexture(1280, 720, 24);

            videoPlayer.url = infoboxData.videoUrl;

            videoPlayer.targetTexture = renderTexture;
            videoPlayer.GetComponent<RawImage>().texture = renderTexture;

            videoPlayer.Play();
        }
    }
}
