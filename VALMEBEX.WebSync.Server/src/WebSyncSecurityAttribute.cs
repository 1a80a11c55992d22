using System;
using VALMEBEX.WebSync;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>Allows web developers to apply WebSync security restrictions to a class or method.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class WebSyncSecurityAttribute : Attribute
    {
        /// <summary>Gets whether or not the resource using this attribute requires authentication.</summary>
        public bool RequiresAuthentication { get; private set; }
        /// <summary>Gets the roles necessary to access the resource using this attribute.</summary>
        public String[] Roles { get; private set; }

        /// <summary>Creates a new instance of the Security attribute.</summary>
        /// <param name="requiresAuthentication">A value indicating whether or not the resource requires authentication.</param>
        public WebSyncSecurityAttribute(Boolean requiresAuthentication)
        {
            // Passing false here means no authentication is required and no roles are checked.
            RequiresAuthentication = requiresAuthentication;
            // An empty array rather than null, so readers of Roles can enumerate it without a null
            // check.
            Roles = new String[] { };
        }

        /// <summary>Creates a new instance of the Security attribute.</summary>
        /// <param name="roles">A set of roles authorized to access this resource.</param>
        public WebSyncSecurityAttribute(params String[] roles)
        {
            // Naming roles always implies authentication; a caller cannot ask for roles without
            // it.
            RequiresAuthentication = true;
            // Stored as given. A call with no arguments binds here with an empty array, but an
            // explicit null leaves Roles null.
            Roles = roles;
        }
    }
}
