using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.Exception
{
    /// <summary>
    /// A failure that ends a procedure; Report sends it to the statistics server as a failed
    /// result.
    /// </summary>
    internal class InstallationException : System.Exception
    {
        public InstallationException(string message, System.Exception innerException = null) : base(message, innerException)
        {
        }

        public void Report() => CommunicationUtils.SendReport("result", "Failed", this.Message);
    }
}
