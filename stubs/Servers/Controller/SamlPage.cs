// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. The sign-in page the SAML provider's redirectUrl opens:
// it checks the user's password and posts a signed SAML response to the client's local listener.
using System;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Stubs.Servers.Controller
{
    public class SamlPage
    {
        // The client listens for the SAML response on this fixed local port.
        private const int ClientListenerPort = 29001;

        private readonly ControllerStandIn _standIn;

        public SamlPage(ControllerStandIn standIn)
        {
            _standIn = standIn;
        }

        public Task Show(HttpContext context)
        {
            return Write(context, 200, LoginForm(null));
        }

        public async Task SignIn(HttpContext context)
        {
            var form = await context.Request.ReadFormAsync();
            string username = form["username"], password = form["password"];
            var user = _standIn.Config.Users.Find(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != password)
            {
                await Write(context, 401, LoginForm("Wrong username or password."));
                return;
            }

            // The response is a short-lived token signed with the CA key, audience "saml"; the
            // controller's token endpoint checks it.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var response = Jwt.Sign(new JsonObject { ["sub"] = user.Username, ["aud"] = "saml", ["iat"] = now, ["exp"] = now + 300 },
                _standIn.CurrentCa.Key);
            await Write(context, 200,
                $"<form method=\"post\" action=\"http://127.0.0.1:{ClientListenerPort}/\">" +
                $"<input type=\"hidden\" name=\"SAMLResponse\" value=\"{response}\"/><button>Continue</button></form>" +
                "<script>document.forms[0].submit();</script>");
        }

        private static string LoginForm(string error)
        {
            var message = error == null ? "" : "<p>" + HtmlEncoder.Default.Encode(error) + "</p>";
            return message + "<form method=\"post\"><input name=\"username\" placeholder=\"Username\"/>" +
                   "<input name=\"password\" type=\"password\" placeholder=\"Password\"/><button>Sign in</button></form>";
        }

        private static Task Write(HttpContext context, int status, string body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html; charset=utf-8";
            return context.Response.WriteAsync("<!DOCTYPE html><html><body>" + body + "</body></html>");
        }
    }
}
