using System;
using System.Threading;
using System.Threading.Tasks;

namespace Host.DatabaseChat.Components.classes
{
    /*
     * LoadingService
     *
     * Purpose:
     * Provides a lightweight loading overlay state for Blazor components.
     *
     * What it does:
     * - Tracks whether loading is currently shown.
     * - Tracks elapsed time when loading is active.
     * - Updates the UI loader message if requested later.
     * - Notifies subscribers when loader state changes.
     *
     * Designed for:
     * - Database connection tests
     * - Other long-running UI actions
     *
     * Best practice:
     * Prefer passing messages into Show(...) instead of hardcoding loader text in each component.
     */
    public class LoadingService : IDisposable
    {
        /// <summary>
        /// Notifies subscribers that the loader state has changed.
        /// </summary>
        public event Action OnChange;
        /// <summary>
        /// Unique identifier for THIS LoadingService instance
        /// </summary>
        public Guid InstanceId { get; } = Guid.NewGuid();
        /// <summary>
        /// Tracks elapsed time while the loading overlay is visible.
        /// </summary>
        public TimeSpan Elapsed { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// Returns the elapsed time as MM:SS for the loader UI.
        /// </summary>
        public string ElapsedDisplay =>
            $"{(int)Elapsed.TotalMinutes:D2}:{Elapsed.Seconds:D2}";

        /// <summary>
        /// True when the loader overlay should display.
        /// </summary>
        public bool IsLoading { get; private set; }

        /// <summary>
        /// True when the elapsed timer should display under the spinner.
        /// </summary>
        public bool ShowTime { get; private set; }

        /// <summary>
        /// Message shown below the spinner.
        /// </summary>
        public string Message { get; set; } = "Loading...";

        /// <summary>
        /// The timer fields are shared by Show, Hide and the timer loop. Only one timer task exists
        /// at a time, because Show starts one only when _timerTask is null.
        /// </summary>
        private CancellationTokenSource _timerCts;
        private Task _timerTask;
        private DateTimeOffset? _startedAt;

        /// <summary>
        /// Shows the loader overlay.
        /// </summary>
        /// <param name="showTime">
        /// Whether the elapsed timer should display.
        /// Use for database connection tests and other long-running work.
        /// </param>
        /// <param name="resetTimer">
        /// Whether to reset the elapsed timer before showing the loader.
        /// </param>
        /// <param name="message">
        /// Optional loader message.
        /// </param>
        public void Show(bool showTime, bool resetTimer = true, string message = null)
        {
            ShowTime = showTime;
            IsLoading = true;
            Message = string.IsNullOrWhiteSpace(message)
                ? "Loading..."
                : message;

            // With resetTimer false, Elapsed keeps counting from the first Show until Hide clears
            // _startedAt.
            if (resetTimer || _startedAt == null)
            {
                _startedAt = DateTimeOffset.Now;
                Elapsed = TimeSpan.Zero;
            }

            // Calling Show without showTime does not stop a timer that is already running; only
            // Hide stops it.
            if (ShowTime && _timerTask == null)
            {
                _timerCts = new CancellationTokenSource();
                _timerTask = RunTimerAsync(_timerCts.Token);
            }

            OnChange?.Invoke();
        }

        /// <summary>
        /// Updates the message shown under the spinner while the loader is active.
        /// </summary>
        /// <param name="message">New loader message.</param>
        public void UpdateMessage(string message)
        {
            Message = message;
            OnChange?.Invoke();
        }

        /// <summary>
        /// Hides the loader overlay and clears the timer.
        /// </summary>
        public void Hide()
        {
            ShowTime = false;
            IsLoading = false;
            Message = "Loading...";
            Elapsed = TimeSpan.Zero;
            _startedAt = null;

            StopTimer();
            OnChange?.Invoke();
        }

        /// <summary>
        /// Shows the loader and gives the Blazor render pipeline
        /// a chance to display it before running the work.
        /// </summary>
        public async Task<T> RunAsync<T>(
            Func<Task<T>> action,
            bool showTimer = false,
            bool resetTimer = true,
            string message = "Loading...")
        {
            // The loader is never hidden here. The caller must call Hide, including when the
            // action throws.
            Show(showTimer, resetTimer, message);

            // Give SignalR/Blazor a chance to paint the loader
            await Task.Yield();

            return await action();
        }

        /// <summary>
        /// Overload for Task-only methods
        /// </summary>
        public async Task RunAsync(
            Func<Task> action,
            bool showTimer = false,
            bool resetTimer = true,
            string message = "Loading...")
        {
            Show(showTimer, resetTimer, message);

            await Task.Yield();

            await action();
        }
        private async Task RunTimerAsync(CancellationToken cancellationToken)
        {
            try
            {
                using PeriodicTimer timer =
                    new PeriodicTimer(TimeSpan.FromSeconds(1));

                // Ticks once a second. Cancellation from StopTimer ends the loop with
                // OperationCanceledException.
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    // The loop rechecks state each tick, because Hide may have run between ticks.
                    if (IsLoading && ShowTime && _startedAt != null)
                    {
                        Elapsed = DateTimeOffset.Now - _startedAt.Value;
                        // OnChange is raised from the timer's thread, so subscribers must marshal
                        // to the renderer themselves.
                        OnChange?.Invoke();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when the loader hides.
            }
        }

        /// <summary>
        /// Stops the timer loop.
        /// </summary>
        private void StopTimer()
        {
            if (_timerCts != null)
            {
                _timerCts.Cancel();
                _timerCts.Dispose();
                _timerCts = null;
            }

            // The task is not awaited. It ends by itself when it observes the cancelled token.
            _timerTask = null;
        }

        
        public void Dispose()
        {
            StopTimer();
        }
    }
}
