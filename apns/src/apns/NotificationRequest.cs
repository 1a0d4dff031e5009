/*
 * Request and reply shapes for sending a push. NotificationRequest describes one notification, and
 * CertAndNotification bundles it with a certificate and password. ApnsApiReturnCode names the
 * strings returned to callers, and PayloadStructure models a payload body.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ApnsService.Utility;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace apns
{
    public class NotificationRequest
    {
        public string b64Payload { get; set; }
        public string Topic { get; set; }
        public string Tag { get; set; }
        public int Identifier { get; set; }
        public string DeviceToken { get; set; }
        public DateTime? Expiration { get; set; }
        public bool LowPriority { get; set; }
    }

    public class CertAndNotification
    {
        public string password { get; set; }
        public string b64cert { get; set; }
        public NotificationRequest Notification { get; set; }
        public bool recreateConnection { get; set; }
    }

    public class ApnsApiReturnCode
    {
        /// <summary>
        /// Returned by SendApnsNotification when no client is cached for the topic;
        /// ForceReinitAndRetry follows a failed send or a null cached client.
        /// </summary>
        public static readonly string ReinitAndRetry = "ReinitAndRetry";
        public static readonly string ForceReinitAndRetry = "ForceReinitAndRetry";
        public static readonly string Success = "Success";
    }

    public class PayloadStructure
    {
        public string mdm { get; set; }
        public Dictionary<string, object> aps { get; set; }
    }
}
