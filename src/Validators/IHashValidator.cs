namespace Ixdalin.Ace.IdentityServer.Validators
{
    /// <summary>
    /// Validates the hash encoding.
    /// </summary>
    public interface IHashValidator
    {
        /// <summary>
        /// The plain password comes first and the stored hash second.
        /// </summary>
        bool Validate(string password, string hash);
    }
}
