using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.App
{
    // Also carries what a service-mode client sets and reads.
    public class ServiceActionCenter : ActionCenter
    {
        public ServiceActionCenter(ITokenProvider tokens)
        {
            Tokens = tokens;
        }

        public ConfiguratorManager Configurator { get; } = new ConfiguratorManager();

        public ITokenProvider Tokens { get; }
    }
}
