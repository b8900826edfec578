using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Immutable holder for a message of the day.
    /// </summary>
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string messageOfTheDay)
        {
            MessageOfTheDay = messageOfTheDay;
        }

        public string MessageOfTheDay { get; }
    }
}
