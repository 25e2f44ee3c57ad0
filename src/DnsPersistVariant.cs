namespace Certify.Models.Shared.Validation
{
    /// <summary>
    /// The form of the accounturi value a dns-persist-01 record publishes.
    /// </summary>
    public enum DnsPersistVariant
    {
        /// <summary>
        /// Draft -00/-01 records that publish the account URL itself. The default, so that
        /// unset options give plain records.
        /// </summary>
        PlainAccountUrl,

        /// <summary>
        /// Draft -02 records that publish a hashed account value instead of the account URL.
        /// </summary>
        HashedAccountUri
    }
}
