/*
 * Sends a FeedbackRequest asynchronously and reports the outcome as a ServiceResult holding a
 * bool.
 */
using DatabaseChat.DataContracts.Models;
using System.Threading.Tasks;

namespace Host.DatabaseChat.Components.Services
{
    public interface IFeedbackService
    {
        Task<global::DatabaseChat.Shared.Model.ServiceResult<bool>> SendAsync(FeedbackRequest request);
    }
}
