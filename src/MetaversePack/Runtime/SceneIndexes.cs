namespace MetaversePack.Runtime {
    /// <summary>
    /// Build indexes of the scenes opened by index. Scenes 0 and 1 have no player.
    /// </summary>
    public enum SceneIndexes {
        AvatarCustomizationLevel = 1
    }
}
