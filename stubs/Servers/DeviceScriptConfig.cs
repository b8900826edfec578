// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product.
namespace Stubs.Servers
{
    public class DeviceScriptConfig
    {
        /// <summary>
        /// The claim the script's output fills.
        /// </summary>
        public string Name { get; set; }

        public string Content { get; set; }
    }
}
