using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using DatabaseChat.DataContracts.Models;


namespace Host.DatabaseChat.Components.classes;

/// <summary>
/// Reads the saved connection aliases from browser local storage. Both lookups read the "aliasList"
/// key and deserialize it into ConnectionLabel items.
/// </summary>
public class Common
{
    /// <summary>
    /// Returns the alias of the settings' connection profile from the stored alias list.
    /// </summary>
    public async Task<string> GetProviderDisplayName(Services.LocalStorageService localStorage, Settings settings)
    {
        // Fetch the current label's alias from localStorage
        var labelsJson = await localStorage.GetLocalAsync("aliasList");

        // If there is no alias list, return an empty name
       if (string.IsNullOrWhiteSpace(labelsJson))
       {
        return string.Empty;
        }

    // A non-empty string that is not a JSON array of labels makes Deserialize throw, and the
    // exception reaches the caller.
    var labels = JsonSerializer.Deserialize<List<ConnectionLabel>>(labelsJson);

    // If there are no labels, return an empty name
    if (labels == null || labels.Count == 0)
    {
        // A null or empty settings object gives no match here, so the result is an empty string.
        return string.Empty;
    }

    // Match the per-user DatabaseConnectionProfileId stored on Settings
    var currentLabel = labels.FirstOrDefault(a => a.Id == settings?.DatabaseConnectionProfileId);

    return currentLabel?.Alias ?? string.Empty;
}
    //Returns the list of connection labels/aliases from localstorage, typically called when initializing the Create/Edit flow
    public async Task<List<ConnectionLabel>> GetConnectionLabels(Services.LocalStorageService localStorage, int databaseConnectionProfileId)
    {
        // Fetch the alias list from localStorage
        var labelsJson = await localStorage.GetLocalAsync("aliasList");

        // If there is no alias list, return null
       if (string.IsNullOrWhiteSpace(labelsJson))
       {
        // A missing key returns null, while a stored empty array returns an empty list, so callers
        // need to handle both.
        return null;
        }

        //converts the alias list from JSON to a List<ConnectionLabel> and returns it
    var labels = JsonSerializer.Deserialize<List<ConnectionLabel>>(labelsJson);

    // If there are no labels, return an empty list
    if (labels == null || labels.Count == 0)
    {
        return  new List<ConnectionLabel>();
    }
        //this returns the list of objects that have id, alias, and connectionstring
        return labels;

    }

}
