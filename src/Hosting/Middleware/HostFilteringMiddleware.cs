/*
 * Passes a request on to the next middleware only when its host name is in the allowed list,
 * compared case-insensitively; any other request ends here with status 400 and no body.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Ixdalin.Ace.Hosting.Middleware
{
    /// <summary>
    /// Refuses with 400 a request whose host name is not among HostingOptions.AllowedHosts.
    /// </summary>
    public class HostFilteringMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly HostingOptions _hostingOptions;

        public HostFilteringMiddleware(RequestDelegate next, HostingOptions hostingOptions)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _hostingOptions = hostingOptions ?? throw new ArgumentNullException(nameof(hostingOptions));
        }

        public Task Invoke(HttpContext context)
        {
            // The host name is compared without its port.
            var host = context.Request.Host.Host;
            // A null list makes the comparison null rather than true, so a null or empty
            // AllowedHosts refuses every request. Example: a request to "Example.COM:5001" passes
            // when "example.com" is allowed.
            if (_hostingOptions.AllowedHosts?.Contains(host, StringComparer.OrdinalIgnoreCase) == true)
            {
                return _next(context);
            }

            // _next is not called, so no later middleware runs.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.CompletedTask;
        }
    }
}
