using System.Threading;
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;

#nullable enable

namespace DatabaseChat.Shared.Llm_Vector;
/// <summary>
/// Both overloads return a result object, so a failed connection is reported in the result, not
/// thrown.
/// </summary>
public interface IConnectionTester
{

  /// <summary>
  /// Tests a connection built from already-assembled wizard values, with no
  /// user-editable raw connection string needed.
  /// </summary>
  Task<ConnectionTestResult> TestAsync(
  ConnectionWizardModel model, CancellationToken cancellationToken = default);

  /// <summary>
  /// Tests a connection from a raw connection string for the given provider.
  /// </summary>
  Task<ConnectionTestResult> TestAsync(
  string connectionString, string provider, CancellationToken cancellationToken = default);
}
