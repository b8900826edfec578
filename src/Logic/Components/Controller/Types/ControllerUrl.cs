using System;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class ControllerUrl
    {
        public Uri Url { get; }

        public ControllerUrl(Uri url)
        {
            Url = url;
        }

        public override string ToString()
        {
            // A null Url prints as an empty string, so formatting this never throws.
            return Url?.ToString() ?? string.Empty;
        }
    }
}
