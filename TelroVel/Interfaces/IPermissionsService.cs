using System.Threading.Tasks;

namespace TelroVel.Interfaces
{
    public interface IPermissionsService
    {
        /// <summary>Asks the user for the permissions; true when all of them were granted.</summary>
        Task<bool> RequestPermissionsAsync(params string[] permissions);
    }
}
