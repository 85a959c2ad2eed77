/*
 * Declares no members, so implementing it requires nothing.
 */
namespace TelroVel.Interfaces
{
    public interface IKeyboardService
    {
    }
}
