using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Takes the remedy requests that gateways send.
    /// </summary>
    public interface IRemedyConsumer
    {
        void Consume(RemedyDisplayMessage message);

        void Consume(RemedyOtp otp);

        void Consume(RemedyReason reason);

        void Consume(RemedyEnterPassword enterPassword);
    }
}
