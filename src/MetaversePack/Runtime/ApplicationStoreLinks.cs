using UnityEngine;

namespace MetaversePack.Runtime {
    /// <summary>
    /// The store pages of the application, loaded from Resources by the login screen.
    /// </summary>
    public class ApplicationStoreLinks : ScriptableObject {
    }
}
