/*
 * Contract for errors carrying a user-facing message and a silent flag.
 */
namespace Recar2
{
    public interface IDisplayedException
    {
        string DisplayMessage { get; }
        bool IsSilent { get; }
    }
}
