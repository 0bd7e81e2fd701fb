namespace ShopManager.ViewModel
{
    /// <summary>
    /// Identifier type of a scanned entry
    /// </summary>
    public enum IdType
    {
        /// <summary>
        /// Cid
        /// </summary>
        Cid = 0,

        /// <summary>
        /// WIP Id
        /// </summary>
        WipId = 1
    }
}
