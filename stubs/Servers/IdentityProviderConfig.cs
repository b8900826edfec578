// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product.
using System;

namespace Stubs.Servers
{
    public class IdentityProviderConfig
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public string Type { get; set; }

        public bool Default { get; set; }
    }
}
