namespace Shared.Client.Logic
{
    public enum LogicStatus
    {
        Idle,
        Busy,
        Working
    }
}
