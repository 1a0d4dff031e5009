namespace apns
{
    /// <summary>
    /// The type of the payload.
    /// </summary>
    public enum ApplePushType
    {
        /// <summary>
        /// Zero, so this is the value of any uninitialised ApplePushType.
        /// </summary>
        Unknown = 0,

        Alert = 1,

        Background = 2,

        Voip = 3
    }
}
