using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Interfaces;

namespace OutlookPstRecoveryTool.Services.Licensing
{
    /// <summary>The maker's licence server, which validates and activates keys.</summary>
    internal interface ILicenseServer
    {
        Task<(bool Accepted, string Message)> ValidateAsync(string licenseKey, CancellationToken ct);

        Task<(bool Accepted, string Message)> ActivateAsync(string licenseKey, CancellationToken ct);
    }

    /// <summary>
    /// Validates the stored licence key and activates new ones through the licence server; a key
    /// is stored only once the server has accepted it.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private static readonly string KeyFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTo", "OutlookPstRecoveryTool", "license.key");

        private readonly ILicenseServer _server;

        public LicenseService() : this(new LicenseServerStub())
        {
        }

        internal LicenseService(ILicenseServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
        }

        public async Task ValidateStoredLicenseAsync(CancellationToken ct)
        {
            // Without a stored key the program runs unlicensed and the server is not asked.
            if (!File.Exists(KeyFilePath)) return;
            string key = File.ReadAllText(KeyFilePath).Trim();
            var answer = await _server.ValidateAsync(key, ct).ConfigureAwait(false);
            // A key the server no longer accepts is removed, so the next start runs unlicensed.
            if (!answer.Accepted) File.Delete(KeyFilePath);
        }

        public async Task<(bool Activated, string Message)> ActivateAsync(string licenseKey, CancellationToken ct)
        {
            // An empty key is refused here, before the server is asked.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return (false, "Please enter a licence key.");

            var answer = await _server.ActivateAsync(licenseKey.Trim(), ct).ConfigureAwait(false);
            if (answer.Accepted)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath));
                File.WriteAllText(KeyFilePath, licenseKey.Trim());
            }
            return answer;
        }
    }
}
