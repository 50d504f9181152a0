/*
 * Shows a short-lived message whose CSS class and icon depend on its type, and hides it again
 * after a delay by using a one-shot timer.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;

namespace Host.DatabaseChat.Components.Pages
{
    public partial class DisplayAMessage :ComponentBase, IDisposable
    {
        private string _message = string.Empty;
        private string CssClass = "info";  // success | error | warning | info
        private string Icon = "ℹ️";
        private bool _isVisible;

        private System.Threading.Timer _timer;

        public async Task ShowAsync(string message, int milliseconds = 15000, string type = "info")
        {
            _message = message ?? "unknown";

            if (string.IsNullOrEmpty(type))
                type = "info";

            // An unknown type keeps its lowercased name as the class but gets the info icon; for
            // example, "Danger" gives class "danger" with ℹ️.
            CssClass = type.ToLowerInvariant();
            Icon = CssClass switch
            {
                "success" => "✅",
                "error" => "⚠️",
                "warning" => "💡",
                _ => "ℹ️"
            };

            _isVisible = true;

            // The previous timer is disposed first, so a new message restarts the countdown and an
            // earlier timer cannot hide it.
            _timer?.Dispose();
            _timer = new System.Threading.Timer(async _ =>
            {
                // The timer callback runs on a thread-pool thread, so the state change goes
                // through InvokeAsync to reach the component's render context.
                await InvokeAsync(() =>
                {
                    _isVisible = false;
                    StateHasChanged();
                });
            }, null, milliseconds, Timeout.Infinite);

            await InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
