/*
 * Turns a login return URL back into the authorization request it encodes. The URL must be a local
 * path, or one on this server's origin, ending in the authorize or authorize callback endpoint.
 * Its query string is then parsed into name-value pairs and run through the authorize request
 * validator, and a valid result is copied into an AuthorizationRequest. Helper extensions do the
 * query parsing, the local-path test and the copying.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Threading.Tasks;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using IdentityServer4.Validation;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;
using System.Linq;

namespace Ixdalin.Ace.IdentityServer.Validators
{
    public class ReturnUrlParser : IReturnUrlParser
    {
        private readonly IAuthorizeRequestValidator _validator;
        private readonly ILogger<ReturnUrlParser> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ReturnUrlParser(IAuthorizeRequestValidator validator
            , ILogger<ReturnUrlParser> logger
            , IHttpContextAccessor httpContextAccessor)
        {
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        }

        public async Task<AuthorizationRequest> ParseAsync(string returnUrl)
        {
            // An invalid URL and a failed validation both end in the logged error and a null
            // result.
            if (IsValidReturnUrl(returnUrl))
            {
                var nameValues = returnUrl.ReadQueryStringAsNameValueCollection();
                var validationResult = await _validator.ValidateAsync(nameValues);
                if (!validationResult.IsError)
                {
                    return validationResult.ValidatedRequest.ToAuthorizationRequest();
                }
            }

            _logger.LogError("No AuthorizationRequest being returned for url : " + returnUrl);
            return null;
        }

        /// <summary>
        /// Only a local address, or one on this server's own origin, is accepted; a null returnUrl
        /// is not. Only the path before '?' is checked, so a query string cannot fake the endpoint
        /// suffix. The comparison is ordinal, so it is case-sensitive.
        /// </summary>
        public bool IsValidReturnUrl(string returnUrl)
        {
            var origin = _httpContextAccessor.HttpContext?.GetIdentityServerHost();
            // The origin prefix is matched case-insensitively and cut off, so the origin followed
            // by /connect/authorize?client_id=a is reduced to /connect/authorize before the checks
            // below.
            if (origin != null && returnUrl?.StartsWith(origin, StringComparison.OrdinalIgnoreCase) == true)
            {
                returnUrl = returnUrl.Substring(origin.Length);
            }
            // A null returnUrl gives -1 here and is later rejected by IsLocalUrl.
            int index = returnUrl?.IndexOf('?') ?? -1;
            if (index >= 0)
            {
                returnUrl = returnUrl.Substring(0, index);
            }
            if (returnUrl.IsLocalUrl() && (returnUrl.EndsWith("connect/authorize", StringComparison.Ordinal) ||
                returnUrl.EndsWith("connect/authorize/callback", StringComparison.Ordinal)))
            {
                return true;
            }

            _logger.LogError("returnUrl is not valid url : " + returnUrl);
            return false;
        }
    }

    static class Extensions
    {
        [DebuggerStepThrough]
        public static NameValueCollection ReadQueryStringAsNameValueCollection(this string url)
        {
            if (url != null)
            {
                // Only text after the first '?' is parsed, and a string with no '?' is parsed
                // whole as a query. So a?x=1&y=2 and x=1&y=2 both give x=1 and y=2.
                int index = url.IndexOf('?');
                if (index >= 0)
                {
                    url = url.Substring(index + 1);
                }

                // ParseNullableQuery returns null for an empty query, which leads to an empty
                // collection rather than null.
                var parsedQuery = QueryHelpers.ParseNullableQuery(url);
                if (parsedQuery != null)
                {
                    return parsedQuery.AsNameValueCollection();
                }
            }

            return new NameValueCollection();
        }

        [DebuggerStepThrough]
        public static bool IsLocalUrl(this string url)
        {
            // Anything not starting with '/' or '~/', such as an absolute http URL, is rejected at
            // the end.
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // Allows "/" or "/foo" but not "//" or "/\".
            if (url[0] == '/')
            {
                // url is exactly "/"
                if (url.Length == 1)
                {
                    return true;
                }

                // url doesn't start with "//" or "/\"
                if (url[1] != '/' && url[1] != '\\')
                {
                    return true;
                }

                return false;
            }

            // Allows "~/" or "~/foo" but not "~//" or "~/\".
            if (url[0] == '~' && url.Length > 1 && url[1] == '/')
            {
                // url is exactly "~/"
                if (url.Length == 2)
                {
                    return true;
                }

                // url doesn't start with "~//" or "~/\"
                if (url[2] != '/' && url[2] != '\\')
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        [DebuggerStepThrough]
        internal static AuthorizationRequest ToAuthorizationRequest(this ValidatedAuthorizeRequest request)
        {
            // Copies the validated request's fields, reading identity provider, tenant and ACR
            // values through the request's extension getters.
            var authorizationRequest = new AuthorizationRequest()
            {
                ClientId = request.ClientId,
                RedirectUri = request.RedirectUri,
                DisplayMode = request.DisplayMode,
                UiLocales = request.UiLocales,
                IdP = request.GetIdP(),
                Tenant = request.GetTenant(),
                LoginHint = request.LoginHint,
                PromptMode = request.PromptMode,
                AcrValues = request.GetAcrValues(),
                ScopesRequested = request.RequestedScopes,
            };
            // All raw request parameters are also added to Parameters, alongside the typed fields
            // above.
            authorizationRequest.Parameters.Add(request.Raw);
            return authorizationRequest;
        }

        [DebuggerStepThrough]
        public static NameValueCollection AsNameValueCollection(this IDictionary<string, StringValues> collection)
        {
            var nv = new NameValueCollection();
            foreach (var kvp in collection)
            {
                // Only the first value of each key is kept, so scope=a&scope=b yields scope=a.
                nv.Add(kvp.Key, kvp.Value.First());
            }

            return nv;
        }
    }
}
