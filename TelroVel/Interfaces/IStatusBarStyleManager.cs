/*
 * Declares no members, so any class can implement it.
 */
namespace TelroVel.Interfaces
{
    public interface IStatusBarStyleManager
    {
    }
}
