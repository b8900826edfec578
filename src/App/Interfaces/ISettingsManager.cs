using Shared.Base.Types;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        TimeoutSettings TimeoutSettings { get; }
        bool AutoStart { get; set; }
        bool HasUserApproval { get; set; }

        void Wipe();
    }
}
