/*
 * Serves a JSON API for the IdentityServer4 login flow: login, cancel, logout and error lookup.
 * Each action resolves its context from a value IdentityServer4 issued: a return URL, a logout id
 * or an error id. Login checks the user's state and token-lifetime window through the user service
 * and the client's AccessTokenLifetime before it verifies the password and signs in with a cookie.
 * Results use LoginResult with Status "SUCCESS" or "FAIL" and an error code. Several failures,
 * including caught exceptions, are still sent with HTTP 200, so callers must read Status.
 */
using Ixdalin.Ace.IdentityServer.Models;
using Ixdalin.Ace.IdentityServer.Services;
using IdentityServer4.Events;
using IdentityServer4.Extensions;
using IdentityServer4.Services;
using IdentityServer4.Stores;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Ixdalin.Ace.IdentityServer.Controllers
{
    /// <summary>
    /// Anonymous access is required, since these endpoints are called before the user is signed in.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController, AllowAnonymous]
    public class AuthenticateController : Controller
    {
        private readonly IWebHostEnvironment _environment;
        private readonly IIdentityServerInteractionService _identityServerInteractionService;
        private readonly IEventService _logEventDispatcher;
        private readonly IUserService _userService;
        private readonly IClientStore _clientStore;
        public AuthenticateController(IWebHostEnvironment environment, IIdentityServerInteractionService interaction, IEventService events, IUserService userService, IClientStore clientStore)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _identityServerInteractionService = interaction ?? throw new ArgumentNullException(nameof(interaction));
            _logEventDispatcher = events ?? throw new ArgumentNullException(nameof(events));
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            _clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
        }
        [HttpPost]
        public async Task<IActionResult> Login([FromBody] LoginRequest request)
        {
            // Any exception thrown below becomes a 200 response with INTERNAL_SERVER_ERROR, not a
            // server error status.
            try
            {
                // The return URL is checked before the authorization context is read, so an
                // unknown URL fails early with error_code "FAIL".
                if (!_identityServerInteractionService.IsValidReturnUrl(request.ReturnUrl))
                {
                    return Ok(new LoginResult { Status = "FAIL", error = "NO_CONTEXT_FOUND", error_description = "Client configuration is not valid", error_code = "FAIL" });
                }

                var context = await _identityServerInteractionService.GetAuthorizationContextAsync(request.ReturnUrl);
                if (context == null)
                {
                    return Ok(new LoginResult { Status = "FAIL", error = "NO_CONTEXT_FOUND", error_description = "Client configuration is not valid", error_code = "NO_CONTEXT_FOUND" });
                }
                var user = await _userService.GetUserByUsernameAsync(request.Username);
                // A found user that is not valid is rejected with 401 before the password is
                // checked.
                if (user != null && !user.IsValid())
                {
                    return Unauthorized(new LoginResult { Status = "FAIL", error = "ERR_USER_IS_BLOCKED", error_description = "User is blocked", error_code = "401" });
                }
                var client = await _clientStore.FindClientByIdAsync(context.ClientId);
                // Example: an AccessTokenLifetime of 3600 seconds means the user must stay valid
                // for at least one more hour.
                var tokenValidUntil = DateTime.Now + TimeSpan.FromSeconds(client.AccessTokenLifetime);

                // When user is null, the lifted comparison is false, so unknown users pass here
                // and are rejected by the password check below.
                if (user?.ValidUntil < tokenValidUntil)
                {
                    return Unauthorized(new LoginResult { Status = "FAIL", error = "ERR_USER_IS_BLOCKED", error_description = "User can't request new token", error_code = "401" });
                }

                // Unknown usernames and wrong passwords get the same error, so the response does
                // not tell them apart.
                if (user == null || !_userService.ValidatePassword(request.Password, user.Password))
                {
                    return Unauthorized(new LoginResult { Status = "FAIL", error = "ERR_WRONG_USERNAME_OR_PASSWORD", error_description = "Can not authenticate user", error_code = "401" });
                }

                // Passes the logon name as both arguments of the cookie sign-in.
                await HttpContext.SignInAsync(user.LogonName, user.LogonName);

                await _logEventDispatcher.RaiseAsync(new UserLoginSuccessEvent(user.LogonName, user.LogonName, user.LogonName, clientId: context.ClientId));

                // The client follows RedirectUrl to resume the authorization request.
                return Ok(new LoginResult { Status = "SUCCESS", RedirectUrl = request.ReturnUrl });
            }
            catch (Exception exp)
            {
                var description = _environment.IsDevelopment() ? $"Internal server error : {exp}" : "Internal server error";
                return Ok(new LoginResult { Status = "FAIL", error = "INTERNAL_SERVER_ERROR", error_description = description, error_code = "INTERNAL_SERVER_ERROR" });
            }
        }

        [HttpPost("Cancel")]
        public async Task<IActionResult> Cancel([FromBody] LoginRequest request)
        {
            try
            {
                // Denied consent is recorded for the request first, so the client receives an
                // access-denied result when the flow resumes.
                var context = await _identityServerInteractionService.GetAuthorizationContextAsync(request.ReturnUrl);
                await _identityServerInteractionService.GrantConsentAsync(context, IdentityServer4.Models.ConsentResponse.Denied);

                // The return URL is checked only after consent is denied.
                if (!_identityServerInteractionService.IsValidReturnUrl(request.ReturnUrl))
                {
                    return Ok(new LoginResult { Status = "FAIL", error = "NO_CONTEXT_FOUND", error_description = "Client configuration is not valid", error_code = "FAIL" });
                }

                // Status is "FAIL" even on success, with the redirect URL set so the caller can go
                // back to the client.
                return Ok(new LoginResult { Status = "FAIL", RedirectUrl = request.ReturnUrl });
            }
            catch (Exception exp)
            {
                var description = _environment.IsDevelopment() ? $"Internal server error : {exp}" : "Internal server error";
                return Ok(new LoginResult { Status = "FAIL", error = "INTERNAL_SERVER_ERROR", error_description = description, error_code = "INTERNAL_SERVER_ERROR" });
            }
        }
        [HttpGet("Logout")]
        public async Task<IActionResult> Logout(string logoutId)
        {
            // Returns prompt and redirect data as JSON for the caller to show; no redirect is sent
            // from here.
            var context = await _identityServerInteractionService.GetLogoutContextAsync(logoutId);
            bool showSignoutPrompt = true;
            if (context?.ShowSignoutPrompt == false)
            {
                // it's safe to automatically sign-out
                showSignoutPrompt = false;
            }

            // Only authenticated users are signed out; the logout event below is raised either
            // way, with the current identity name, which can be null.
            if (User?.Identity.IsAuthenticated ?? false)
            {
                await HttpContext.SignOutAsync();
            }
            await _logEventDispatcher.RaiseAsync(new UserLogoutSuccessEvent(User.Identity.Name, User.Identity.Name));
            return Ok(new
            {
                ShowLogoutPrompt = showSignoutPrompt,
                ClientName = string.IsNullOrEmpty(context?.ClientName) ? context?.ClientId : context?.ClientName,
                PostLogoutRedirectUri = context?.PostLogoutRedirectUri,
                IframeUrl = context?.SignOutIFrameUrl,
                LogoutId = logoutId
            });
        }

        [HttpGet("Error")]
        public async Task<IActionResult> Error(string errorId)
        {
            var message = await _identityServerInteractionService.GetErrorContextAsync(errorId);
            // Outside development the error description is replaced, so internal details are not
            // shown to the browser.
            if (message != null && !_environment.IsDevelopment())
            {
                message.ErrorDescription = "An error occurred";
            }
            return Ok(message);
        }

        /// <summary>
        /// Request body for Login and Cancel; Cancel reads only ReturnUrl.
        /// </summary>
        public class LoginRequest
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string ReturnUrl { get; set; }
        }
    }
}
