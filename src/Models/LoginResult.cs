namespace Ixdalin.Ace.IdentityServer.Models
{
    /// <summary>
    /// supports error response for username/password login request.
    /// </summary>
    public class LoginResult
    {
        public string Status { get; set; }
        public string RedirectUrl { get; set; }
        /// <summary>
        /// error and error_description keep the lower-case field names of the OAuth 2.0 error
        /// response.
        /// </summary>
        public string error { get; set; }
        public string error_description { get; set; }
        public string error_code { get; set; }
    }
}
