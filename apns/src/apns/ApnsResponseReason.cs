namespace apns
{
    /// <summary>
    /// Success, Unknown, and the reasons APNs names in its error body. ApnsErrorResponsePayload
    /// parses the body's reason by name, so each name must match APNs' spelling.
    /// </summary>
    public enum ApnsResponseReason
    {
        Unknown,
        Success,
        BadCollapseId,
        BadDeviceToken,
        BadExpirationDate,
        BadMessageId,
        BadPriority,
        BadTopic,
        DeviceTokenNotForTopic,
        DuplicateHeaders,
        IdleTimeout,
        InvalidPushType,
        MissingDeviceToken,
        MissingTopic,
        PayloadEmpty,
        TopicDisallowed,
        BadCertificate,
        BadCertificateEnvironment,
        ExpiredProviderToken,
        Forbidden,
        InvalidProviderToken,
        MissingProviderToken,
        BadPath,
        MethodNotAllowed,
        ExpiredToken,
        Unregistered,
        PayloadTooLarge,
        TooManyProviderTokenUpdates,
        TooManyRequests,
        InternalServerError,
        ServiceUnavailable,
        Shutdown
    }
}
