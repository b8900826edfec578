// Part of the stand-ins for the servers the client talks to: the controller (the server that
// authenticates users and issues tokens and VPN certificates) and the gateways of each site;
// not the product. Usage: dotnet run --project stubs/Servers -- [stubs/stubs.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs.Servers.Controller;
using Stubs.Servers.Gateway;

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
            var gateways = new List<GatewayStandIn>();
            foreach (var site in config.Sites)
            {
                foreach (var gateway in site.Gateways)
                {
                    gateways.Add(GatewayStandIn.Start(controller, site, gateway, gateway.Port));
                    Console.WriteLine($"Gateway stand-in '{gateway.Name}' of site '{site.Name}' on 127.0.0.1:{gateway.Port}");
                }
            }

            Console.WriteLine("Commands: rotate-ca; " + ControllerConsole.Usage + "; <site> drop; <site> <method> <json params> (a gateway notification);");
            Console.WriteLine("end with Ctrl+D or Ctrl+C.");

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
                        if (!ControllerConsole.Run(controller, line, Console.Out))
                        {
                            GatewayCommand(gateways, line.Trim());
                        }

                        break;
                }
            }

            gateways.ForEach(gateway => gateway.Dispose());

            return 0;
        }

        private static void GatewayCommand(List<GatewayStandIn> gateways, string line)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var siteGateways = gateways.Where(gateway => gateway.Site.Name == parts[0]).ToList();
            if (parts.Length < 2 || siteGateways.Count == 0)
            {
                Console.WriteLine($"Unknown command '{line}'. Commands: rotate-ca; <site> drop; <site> <method> <json params>");
                return;
            }

            if (parts[1] == "drop")
            {
                siteGateways.ForEach(gateway => gateway.DropConnections());
                Console.WriteLine($"Tunnels of site '{parts[0]}' dropped.");
                return;
            }

            try
            {
                var parameters = parts.Length > 2 ? JsonNode.Parse(parts[2]) : null;
                var sent = siteGateways.Sum(gateway => gateway.Notify(parts[1], parameters));
                Console.WriteLine($"'{parts[1]}' sent to {sent} client(s) of site '{parts[0]}'.");
            }
            catch (JsonException e)
            {
                Console.WriteLine($"Bad JSON params: {e.Message}");
            }
        }
    }
}
