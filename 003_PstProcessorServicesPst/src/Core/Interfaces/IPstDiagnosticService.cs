/*
 * Asynchronously analyzes one PST file into a diagnostic report, cancellable through the token.
 */
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Models;

namespace PstProcessor.Core.Interfaces
{
    public interface IPstDiagnosticService
    {
        Task<PstDiagnosticReport> AnalyzeFileAsync(string filePath, CancellationToken ct = default);
    }
}
