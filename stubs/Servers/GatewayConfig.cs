// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates) and the gateway, not the product.
namespace Stubs.Servers
{
    public class GatewayConfig
    {
        public string Name { get; set; }
        public int Port { get; set; }
    }
}
