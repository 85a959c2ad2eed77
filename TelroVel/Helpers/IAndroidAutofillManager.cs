namespace TelroVel.Helpers
{
    /// <summary>
    /// Ends the platform's autofill session so entered login details can be saved.
    /// </summary>
    public interface IAndroidAutofillManager
    {
        void Commit();
    }
}
