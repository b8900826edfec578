using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogic : IDisposable
    {
        /// <summary>
        /// Returns true once the login has finished.
        /// </summary>
        public bool Process(ErrorMessage loginErrorMessage)
        {
            throw new NotImplementedException();
        }

        public void RestartFromControllerUrl(string encodedMimeUrl)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
