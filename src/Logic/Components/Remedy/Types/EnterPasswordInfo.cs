namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; }
        public string Password { get; }

        public EnterPasswordInfo(RemedyProperties remedyProperties, string password)
        {
            RemedyProperties = remedyProperties;
            Password = password;
        }

        /// <summary>
        /// Password is left out, so logging this object never prints it.
        /// </summary>
        public override string ToString()
        {
            return $"RemedyProperties: [{RemedyProperties}]";
        }
    }
}
