using UnityEngine;

namespace MetaversePack.Runtime {
    /// <summary>
    /// A venue: its scene (bundleName, also the name of its room) and what the Redirect screen shows.
    /// </summary>
    [CreateAssetMenu(fileName = "InfoSede", menuName = "ScriptableObjects/InfoSede", order = 1)]
    public class InfoSede : ScriptableObject {
        public string bundleName;
        public string nomeSede;
        public string indirizzoSede;
    }
}
