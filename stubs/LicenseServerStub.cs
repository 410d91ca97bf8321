// Stand-in for the maker's licence server, which cannot be reached from here. It answers every
// validation and activation with a refusal, so no key is ever accepted. It is compiled into
// OutlookPstRecoveryTool.Services (see that project file).
using System.Threading;
using System.Threading.Tasks;

namespace OutlookPstRecoveryTool.Services.Licensing
{
    internal sealed class LicenseServerStub : ILicenseServer
    {
        private const string Refusal = "The licence server did not accept this key.";

        public Task<(bool Accepted, string Message)> ValidateAsync(string licenseKey, CancellationToken ct) =>
            Task.FromResult((false, Refusal));

        public Task<(bool Accepted, string Message)> ActivateAsync(string licenseKey, CancellationToken ct) =>
            Task.FromResult((false, Refusal));
    }
}
