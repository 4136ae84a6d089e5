namespace Ixdalin.Ace.IdentityServer.Models
{
    /// <summary>
    /// A division is a logical group of resources. A resource may solely be 
    /// viewed, edited, or administered by the division defined to the generator
    /// that registered the resource with its ACS identity provider. A division
    /// configuration as it applies to JWT authorization on controller actions
    /// is a name-value pair of the division (be it a client or user) division id
    /// is the value and its name is a claim type (at installation).
    /// </summary>
    public class AceDivision
    {
        /// <summary>
        /// The unique definition of the division. Commonly a \Bishop\Generator
        /// value, but opaque to ACE and therefore defined to a client (the user)
        /// and assigned to an API resource (the generator/resource) to establish a
        /// level of authorization on controller actions when an authorized attribute
        /// is of a certain type.
        /// </summary>
        public string DivisionId { get; set; }

        /// <summary>
        /// The description of a division or some short human readable string of its purpose
        /// </summary>
        public string Name { get; set; }
    }
}
