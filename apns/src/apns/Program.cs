/*
 * Boots the web host with Startup and keeps a process-wide cache of push clients, one per topic.
 * OpenApnsClient reads the topic from a certificate's subject, then either reuses the cached
 * client for that topic or creates and stores a new one. SendApnsNotification looks up the client
 * by the notification's Topic and maps the send outcome to an ApnsApiReturnCode string. Until
 * OpenApnsClient has stored a client for a topic, sends to that topic return ReinitAndRetry. Both
 * methods take the same lock before touching the cache.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using ApnsService.Utility;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace apns
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }

    public class ApnsWrapper
    {
        /// <summary>
        /// One client per topic, shared by all requests. Entries are read, added or removed only
        /// under the lock on connectionSerializer.
        /// </summary>
        private static Dictionary<string, ApnsClient> OpenConnections = new Dictionary<string, ApnsClient>();
        /// <summary>
        /// Serves only as the lock object guarding OpenConnections; its entries are never read or
        /// written.
        /// </summary>
        public static Dictionary<string, string> connectionSerializer = new Dictionary<string, string>();

        /// <summary>
        /// Returns true with topic set when a client for the certificate's topic already exists or
        /// was just created. Returns false with topic null when parsing or creation throws. When
        /// createNewAlways is true, an existing client is closed and replaced.
        /// </summary>
        public static bool OpenApnsClient(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, out string topic, bool createNewAlways)
        {
            bool successful = true;
            Logger.Log("tracer OpenApnsClient:: " + connectionSerializer);
            Logger.Log("tracer OpenApnsClient createNewAlways :: " + createNewAlways);
            try
            {
                lock (connectionSerializer) //SINGLE-THREADED assignment of connections to IOS devices
                {
                    Logger.Log("tracer2 OpenApnsClient:: " + cert?.ToString());
                    // The subject is split on each marker in turn and is accepted only when
                    // exactly two non-empty pieces result. For "CN=Push, uid=com.x.y", the uid=
                    // split gives "CN=Push, " and "com.x.y". A subject that starts with the marker
                    // leaves only one piece and fails, and everything after the marker, including
                    // any later attributes, becomes the topic.
                    string[] splitted = cert.Subject.Split(new[] { "0.9.2342.19200300.100.1.1=" }, StringSplitOptions.RemoveEmptyEntries);
                    Logger.Log("tracer3 OpenApnsClient:: " + splitted?.ToString());
                    if (splitted.Length != 2)
                    {
                        splitted = cert.Subject.Split(new[] { "userId=" }, StringSplitOptions.RemoveEmptyEntries);
                        Logger.Log("tracer4 OpenApnsClient  split:: " + splitted?.ToString());
                    }
                    if (splitted.Length != 2)
                    {
                        splitted = cert.Subject.Split(new[] { "uid=" }, StringSplitOptions.RemoveEmptyEntries);
                        Logger.Log("tracer5 OpenApnsClient  split:: " + splitted?.ToString());
                    }

                    if (splitted.Length != 2)
                    {
                        successful = false;
                        topic = null;
                        Logger.Log("error::: Provided certificate does not appear to be a valid APNs certificate.");
                        // Caught below, so the caller sees false and a null topic rather than this
                        // exception.
                        throw new InvalidOperationException("Provided certificate does not appear to be a valid APNs certificate.");
                    }

                    string incomingcerttopic = splitted[1];

                    Logger.Log("tracer4 OpenApnsClient:: " + incomingcerttopic);

                    // The lookup uses the topic parsed from the subject, but a new client is
                    // stored under whatever topic CreateUsingCert reports.
                    if (OpenConnections.Any(x => x.Key == incomingcerttopic))
                    {
                        if (createNewAlways)
                        {
                            Logger.Log("tracer4 OpenApnsClient OpenConnections :: " + OpenConnections?.ToString());
                            ApnsClient client = OpenConnections[incomingcerttopic];
                            Logger.Log("tracer5 OpenApnsClient OpenConnections :: " + client?.ToString());
                            // Closed before removal, since the cache holds no reference to it
                            // afterwards.
                            client?.Close();
                            if (!OpenConnections.Remove(incomingcerttopic))
                            {
                                Logger.Log("Failed to remove from client cache:: " + incomingcerttopic);
                            }
                        }
                        else
                        {
                            Logger.Log("tracer6 OpenApnsClient incomingcerttopic :: " + incomingcerttopic);
                            topic = incomingcerttopic;
                            Logger.Log("tracer7 OpenApnsClient incomingcerttopic :: " + incomingcerttopic);
                            return successful;
                        }
                    }

                    Logger.Log("tracer4 OpenApnsClient OpenConnections ::" + OpenConnections?.ToString());
                    ApnsClient newclient = ApnsClient.CreateUsingCert(cert, out topic);
                    Logger.Log("tracer5 OpenApnsClient topic ::" + topic);
                    Logger.Log("tracer9 OpenApnsClient newclient ::" + newclient?.ToString());
                    // Overwrites an entry already held under this topic, otherwise adds one; a
                    // failed add reports false even though topic stays set.
                    if (OpenConnections.ContainsKey(topic))
                    {
                        OpenConnections[topic] = newclient;
                    }
                    else if (!OpenConnections.TryAdd(topic, newclient))
                    {
                        Logger.Log("Failed to add to client cache:: " + topic);
                        successful = false;
                    }
                   
                }
            }
            catch (Exception e)
            {
                successful = false;
                topic = null;
                Logger.Log("Tracer2 error:::" + e);
            }

            return successful;
        }

        /// <summary>
        /// Returns an ApnsApiReturnCode string, or null when anything throws. That includes a null
        /// notification or a null Topic, which the Dictionary lookup rejects.
        /// </summary>
        public static async Task<string> SendApnsNotification(NotificationRequest notification)
        {
            string retValue = null;
            Logger.Log("Tracer123 SendApnsNotification : " + notification?.ToString());
            try
            {
                bool cached;
                ApnsClient client;
                // Only the lookup is locked, because await is not allowed inside a lock body, so
                // the send below runs outside it.
                lock (connectionSerializer)
                {
                    cached = OpenConnections.TryGetValue(notification.Topic, out client);
                }
                if (cached)
                {
                    if (client != null)
                    {
                        ApnsResponse response = await client.Send(notification);
                        // Only the Success reason counts. Any other reason closes the client but
                        // leaves it in OpenConnections until OpenApnsClient replaces it with
                        // createNewAlways true.
                        if (response.Reason == ApnsResponseReason.Success)
                        {
                            retValue = ApnsApiReturnCode.Success;
                        }
                        else
                        {
                            Logger.Log("Push APNS failed for reason = " + response.ReasonString);
                            retValue = ApnsApiReturnCode.ForceReinitAndRetry;
                            client.Close();
                        }
                    }
                    else
                    {
                        // A null entry can only come from CreateUsingCert returning null, since
                        // OpenConnections stores nothing else.
                        Logger.Log("Possible dead link: Topic = " + notification.Topic);
                        retValue = ApnsApiReturnCode.ForceReinitAndRetry;
                    }
                }
                else
                {
                    retValue = ApnsApiReturnCode.ReinitAndRetry;
                }
            }
            catch(Exception e)
            {
                retValue = null;
                Logger.Log("Tracer24 : " + e);
            }
            return retValue;
        }
    }
}
