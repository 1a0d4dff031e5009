/*
 * Request body carrying a password and a base64-encoded certificate for opening a connection.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ApnsService.Utility;

namespace apns
{
    public class ConnectionRequest
    {
        public string password { get; set; }
        public string b64cert { get; set; }
    }
}
