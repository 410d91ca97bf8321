using System.Threading;
using System.Threading.Tasks;

namespace PstProcessor.Core.Interfaces
{
    public interface ILicenseService
    {
        /// <summary>Checks the key stored by an earlier activation, if there is one.</summary>
        Task ValidateStoredLicenseAsync(CancellationToken ct);

        /// <summary>Asks for the key to be activated; Message is the answer to show the user.</summary>
        Task<(bool Activated, string Message)> ActivateAsync(string licenseKey, CancellationToken ct);
    }
}
