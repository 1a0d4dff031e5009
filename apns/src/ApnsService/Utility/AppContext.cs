/*
 * Holds process-wide references to the HTTP context accessor and host environment so static code
 * can reach the current request and the content paths. It also adds an extension that decides
 * whether a request came from the local machine. Configure must run before Current,
 * ContentRootPath or WebRootPath are read, because each of them dereferences the stored fields.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.Net;
using System.Threading;

namespace ApnsService.Utility
{
    public static class AppContext
    {
        private static IHttpContextAccessor _httpContextAccessor;
        private static IWebHostEnvironment _hostEnvironment;
        public static void Configure(IHttpContextAccessor httpContextAccessor, IWebHostEnvironment env)
        {
            _httpContextAccessor = httpContextAccessor;
            _hostEnvironment = env;
        }

        /// <summary>
        /// Resolves through the accessor on every read rather than caching a context.
        /// </summary>
        public static HttpContext Current => _httpContextAccessor.HttpContext;

        public static string ContentRootPath => _hostEnvironment.ContentRootPath;
        public static string WebRootPath => _hostEnvironment.WebRootPath;

        public static bool IsLocal(this HttpRequest req)
        {
            var connection = req.HttpContext.Connection;
            if (connection.RemoteIpAddress != null)
            {
                if (connection.LocalIpAddress != null)
                {
                    return connection.RemoteIpAddress.Equals(connection.LocalIpAddress);
                }
                else
                {
                    return IPAddress.IsLoopback(connection.RemoteIpAddress);
                }
            }

            //for in memory TestServer or when dealing with default connection info
            if (connection.RemoteIpAddress == null && connection.LocalIpAddress == null)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Each thread sees its own value, separate from Current.
        /// </summary>
        public static ThreadLocal<HttpContext> LocalStorage = new ThreadLocal<HttpContext>();

    }
}
