/*
 * Checks license activation: a service built without a server refuses a key with a non-blank
 * message, and one built with a server refuses a blank key before consulting it.
 */
using System.Threading;
using System.Threading.Tasks;
using OutlookPstRecoveryTool.Services.Licensing;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class LicenseServiceTests
    {
        /// <summary>A server that would accept any key, and counts how often it is asked.</summary>
        private sealed class AcceptingServer : ILicenseServer
        {
            /// <summary>
            /// Both ValidateAsync and ActivateAsync increment this, so any contact from the service
            /// with the server shows as a nonzero count.
            /// </summary>
            public int Calls;

            public Task<(bool Accepted, string Message)> ValidateAsync(string licenseKey, CancellationToken ct) => Answer();

            public Task<(bool Accepted, string Message)> ActivateAsync(string licenseKey, CancellationToken ct) => Answer();

            private Task<(bool, string)> Answer()
            {
                Calls++;
                return Task.FromResult((true, "accepted"));
            }
        }

        [Fact]
        public async Task Activation_IsRefusedAndAnEmptyKeyNeverReachesTheServer()
        {
            var refused = await new LicenseService().ActivateAsync("ABCD-1234-EFGH-5678", CancellationToken.None);
            Assert.False(refused.Activated);
            Assert.False(string.IsNullOrWhiteSpace(refused.Message));

            var server = new AcceptingServer();
            // Three spaces count as empty here. The server would accept anything, so a refusal
            // with zero calls proves the service stopped the request itself.
            var empty = await new LicenseService(server).ActivateAsync("   ", CancellationToken.None);
            Assert.False(empty.Activated);
            Assert.Equal(0, server.Calls);
        }
    }
}
