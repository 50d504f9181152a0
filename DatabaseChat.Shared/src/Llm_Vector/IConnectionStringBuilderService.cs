/*
 * Contract for building connection strings per provider. CanHandle says whether an implementation
 * serves a provider name, Build assembles a string from wizard values, and ParseIntoModel fills a
 * wizard model from an existing string.
 */
using DatabaseChat.DataContracts.Models;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DatabaseChat.Shared.Llm_Vector
{
  /// <summary>Connection-string construction and parsing across the
  /// supported providers.</summary>
  public interface IConnectionStringBuilderService
  {
    bool CanHandle(string provider);
    string Build(ConnectionWizardModel model);
    void ParseIntoModel(string connectionString, ConnectionWizardModel model);
  }
}
