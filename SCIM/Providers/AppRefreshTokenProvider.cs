/*
 * Issues refresh tokens that hold the serialized ticket itself, so no server-side store is kept.
 */
using Microsoft.Owin.Security.Infrastructure;
using System;

namespace SCIM.Providers
{
    public class AppRefreshTokenProvider : AuthenticationTokenProvider
    {
        public override void Create(AuthenticationTokenCreateContext context)
        {
            var expireMinutes =300;
            // Example: a token made at 10:00 local time expires at 15:00, 300 minutes later.
            context.Ticket.Properties.ExpiresUtc = new DateTimeOffset(DateTime.Now.AddMinutes(expireMinutes));

            context.SetToken(context.SerializeTicket());
        }

        public override void Receive(AuthenticationTokenReceiveContext context)
        {
            context.DeserializeTicket(context.Token);


        }
    }
}
