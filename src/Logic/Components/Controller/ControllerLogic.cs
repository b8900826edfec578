using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Keeps the controller session of a logged-in client alive.
    /// </summary>
    public class ControllerLogic : IDisposable
    {
        public event LogoutDelegate OnLogout;

        public LogicStatus Status { get; }

        public PasswordWarning PasswordWarning { get; }

        public void ClearPasswordWarning()
        {
            throw new NotImplementedException();
        }

        public void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
