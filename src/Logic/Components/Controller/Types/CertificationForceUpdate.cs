namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// NoUpdate comes first, so it is the default of an unset value.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        VpnCert
    }
}
