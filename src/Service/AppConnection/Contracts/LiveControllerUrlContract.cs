/*
 * Describes the "controllerUrl" login step: an error text for the entered URL plus three flags,
 * sent as spaKeyInMemory, clearControllerUrl and savedUrl.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    public class LiveControllerUrlContract : LiveLoginContract
    {
        [DataMember(Name = "controllerUrlErrorMessage")]
        public String ControllerUrlErrorMessage;
        [DataMember(Name = "spaKeyInMemory")]
        public Boolean SpaKeyInMemory;
        [DataMember(Name = "clearControllerUrl")]
        public Boolean ClearControllerUrl;
        [DataMember(Name = "savedUrl")]
        public Boolean SavedUrl;

        public override String Type => "controllerUrl";
    }
}
