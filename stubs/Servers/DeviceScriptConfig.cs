// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product.
namespace Stubs.Servers
{
    public class DeviceScriptConfig
    {
        public string Name { get; set; }

        public string Content { get; set; }
    }
}
