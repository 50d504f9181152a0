/*
 * Runs a connection test through the supplied tester and returns its result, using "sqlserver" as
 * the provider when none is given. One overload also records the outcome for a stored connection
 * through the gateway.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Shared;
using DatabaseChat.Shared.Llm_Vector;
using DatabaseChat.Shared.Model;
using Host.DatabaseChat.Components.classes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.QuickGrid;
using System.Net.Http.Json;
using System.Text.Json;
using static System.Collections.Specialized.BitVector32;

namespace Host.DatabaseChat.Components.Pages.Admin
{
    public class TestConnection
    {
        public async Task<ConnectionTestResult> TestTheConnection(IDatabaseChatGateway databaseChatGateway, IConnectionTester ConnectionTester, int id, string connectionString, string provider, string databaseName = "")
        {
            var result = await ConnectionTester.TestAsync(connectionString, provider ?? "sqlserver");

            // The test outcome is written straight into the stored selection flag for this id, so
            // a failed test sets it to false.
            await databaseChatGateway.SetIsSelected(id, result.Success);
 
            return result;
        }

        /// <summary>
        /// Only runs the test and makes no gateway call, so nothing is recorded.
        /// </summary>
        public async Task<ConnectionTestResult> TestTheConnection(IConnectionTester ConnectionTester, string connectionString, string provider)
        {
            var result = await ConnectionTester.TestAsync(connectionString, provider ?? "sqlserver");
            return result;
        }
    }
}
