using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;

namespace SCIM.Extensions
{
    /// <summary>
    /// Issues an access token outside POST /oauth2/token through OpenIddict's own sign-in pipeline, as that endpoint's
    /// SignIn does (same format, keys and lifetime handling), for the principal's claims and lifetime.
    /// </summary>
    public static class AccessTokenExtensions
    {
        public static async Task<string> IssueAccessTokenAsync(this HttpContext httpContext, ClaimsPrincipal principal)
        {
            // Base and request URI are copied from the current OpenIddict transaction when there
            // is one; otherwise both stay null.
            var current = httpContext.Features.Get<OpenIddictServerAspNetCoreFeature>()?.Transaction;
            var transaction = await httpContext.RequestServices.GetRequiredService<IOpenIddictServerFactory>().CreateTransactionAsync();
            transaction.BaseUri = current?.BaseUri;
            transaction.RequestUri = current?.RequestUri;
            // Marking the transaction as a token-endpoint request with password grant makes the
            // sign-in handlers issue an access token.
            transaction.EndpointType = OpenIddictServerEndpointType.Token;
            transaction.Request = new OpenIddictRequest { GrantType = OpenIddictConstants.GrantTypes.Password };

            var context = new OpenIddictServerEvents.ProcessSignInContext(transaction) { Principal = principal, Response = new OpenIddictResponse() };
            await httpContext.RequestServices.GetRequiredService<IOpenIddictServerDispatcher>().DispatchAsync(context);
            // A rejected sign-in throws with the error description, or with the error code when
            // there is no description.
            return context.IsRejected ? throw new InvalidOperationException(context.ErrorDescription ?? context.Error) : context.AccessToken;
        }
    }
}
