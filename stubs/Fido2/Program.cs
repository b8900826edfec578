// Stand-in for a FIDO2 security key attached to the device, not the product.
// Usage: dotnet run --project stubs/Fido2 -- [port (29200)] [relying party (controller.stand-in)]
using System;
using System.IO;

namespace Stubs.Fido2
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 29200;
            var relyingParty = args.Length > 1 ? args[1] : "controller.stand-in";
            using var key = new SecurityKeyStandIn(port);
            var (id, publicKey) = key.Register(relyingParty);
            var file = Path.Combine(Path.GetTempPath(), $"security-key-{id}.pem");
            File.WriteAllText(file, publicKey);
            Console.WriteLine($"Security key stand-in on 127.0.0.1:{key.Port}, credential {id} for '{relyingParty}'.");
            Console.WriteLine($"Enrol it at the controller stand-in's console: register-key <user> {id} {file}");
            Console.WriteLine("Commands: unplug, plug; end with Ctrl+D or Ctrl+C.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                key.Present = line.Trim() == "unplug" ? false : line.Trim() == "plug" || key.Present;
                Console.WriteLine(key.Present ? "Security key plugged in." : "Security key unplugged.");
            }

            return 0;
        }
    }
}
