// Part of the stand-ins for the servers the client talks to: the controller (the server that
// authenticates users and issues tokens and VPN certificates) and, later, the gateway; not the
// product. Usage: dotnet run --project stubs/Servers -- [stubs/stubs.json]
using System;
using System.IO;
using Stubs.Servers.Controller;

namespace Stubs.Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine("stubs", "stubs.json");
            var config = StubsConfig.Load(path);
            using var controller = ControllerStandIn.Start(config, config.Controller.Port);
            Console.WriteLine($"Controller stand-in on {controller.Url}");
            Console.WriteLine($"Controller CA fingerprint (SHA-256): {controller.CaFingerprint}");
            Console.WriteLine("Commands: rotate-ca; end with Ctrl+D or Ctrl+C.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                switch (line.Trim())
                {
                    case "":
                        break;
                    case "rotate-ca":
                        controller.RotateToNextCa();
                        Console.WriteLine($"Controller CA rotated; fingerprint (SHA-256): {controller.CaFingerprint}");
                        break;
                    default:
                        Console.WriteLine($"Unknown command '{line.Trim()}'. Commands: rotate-ca");
                        break;
                }
            }

            return 0;
        }
    }
}
