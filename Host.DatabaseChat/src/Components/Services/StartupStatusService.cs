/*
 * Holds a single startup error state that components can read, and lets them subscribe through
 * OnChange. SetError replaces every field and Clear sets them all back to null. Both methods then
 * raise OnChange synchronously on the caller's thread.
 */
namespace Host.DatabaseChat.Components.Services
{
    public class StartupStatusService
    {
        public bool HasError { get; private set; }

        public string Title { get; private set; }
        public string Message { get; private set; }
        public string Details { get; private set; }
        public string ConnectionString { get; private set; }
        public event Action OnChange;

        public void SetError(string title, string message, string connectionString, string details = null)
        {
            HasError = true;
            Title = title;
            Message = message;
            Details = details;
            ConnectionString = connectionString;

            // The null-conditional call makes this a no-op when nothing has subscribed.
            OnChange?.Invoke();
        }

        public void Clear()
        {
            HasError = false;
            Title = null;
            Message = null;
            Details = null;
            ConnectionString = null;

            OnChange?.Invoke();
        }
    }
}
