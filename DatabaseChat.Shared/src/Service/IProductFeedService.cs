/*
 * Contract for loading the product feed asynchronously. The result is nullable, so callers must
 * handle a null feed.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared.Service;

/// <summary>Loads the product feed.</summary>
public interface IProductFeedService
{
  Task<ProductFeed?> GetAsync(CancellationToken cancellationToken = default);
}
