namespace Shared.Event
{
}
