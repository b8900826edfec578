using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Turns consumables and gateway remedy requests into user actions and follows them until
    /// they are answered.
    /// </summary>
    public class ActionLifeCycleLogic : IRemedyConsumer
    {
        public void Consume(List<IConsumable> consumables)
        {
            throw new NotImplementedException();
        }

        public void Consume(RemedyDisplayMessage message)
        {
            throw new NotImplementedException();
        }

        public void Consume(RemedyOtp otp)
        {
            throw new NotImplementedException();
        }

        public void Consume(RemedyReason reason)
        {
            throw new NotImplementedException();
        }

        public void Consume(RemedyEnterPassword enterPassword)
        {
            throw new NotImplementedException();
        }

        public void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }
    }
}
