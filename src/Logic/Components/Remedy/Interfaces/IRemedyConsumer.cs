using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// One overload per remedy message type, so the compiler picks the handler from the argument's
    /// static type.
    /// </summary>
    public interface IRemedyConsumer
    {
        void Consume(RemedyDisplayMessage message);

        void Consume(RemedyOtp otp);

        void Consume(RemedyReason reason);

        void Consume(RemedyEnterPassword enterPassword);
    }
}
