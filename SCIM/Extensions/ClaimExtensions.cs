using OpenIddict.Abstractions;
using System.Collections.Immutable;
using System.Security.Claims;

namespace SCIM.Extensions
{
    static class ClaimExtensions
    {
        internal static void GetAndSetDestinations(this Claim claim)
        {
            // Name and Subject claims go into both access and identity tokens; every other claim
            // type goes only into the access token.
            claim.SetDestinations(claim.Type switch
            {
                // Allow the "name" claim to be stored in both the access and identity tokens.
                OpenIddictConstants.Claims.Name or OpenIddictConstants.Claims.Subject
                    => new[] { OpenIddictConstants.Destinations.AccessToken, OpenIddictConstants.Destinations.IdentityToken },

                _ => new[] { OpenIddictConstants.Destinations.AccessToken },
            });
        }
    }
}
