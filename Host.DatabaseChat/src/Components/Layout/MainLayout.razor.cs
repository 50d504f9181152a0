/*
 * Subscribes to two injected services' change events when initialized and unsubscribes when
 * disposed, re-rendering whenever either one fires. Each render draws a sidebar with three
 * NavLinks and then the main area. The main area shows an alert block while StartupStatus.HasError
 * holds, followed by the page Body. A loading overlay is added after the page while
 * LoadingService.IsLoading holds.
 */
using Host.DatabaseChat.Components.classes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Host.DatabaseChat.Components.Layout
{
    /// <summary>
    /// The page frame: navigation, the startup error from StartupStatusService, the page body and
    /// LoadingService's overlay. Both services raise OnChange off the renderer's thread (the loader's
    /// timer), so the handler goes through InvokeAsync.
    /// </summary>
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        [Inject]
        private LoadingService LoadingService { get; set; } = default!;

        [Inject]
        private StartupStatusService StartupStatus { get; set; } = default!;

        protected override void OnInitialized()
        {
            // Subscribing here pairs with Dispose; without the removal the services would keep the
            // disposed layout alive and keep invoking it.
            LoadingService.OnChange += OnServiceChanged;
            StartupStatus.OnChange += OnServiceChanged;
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, where calling it directly
        /// from the timer's thread would throw; the returned task is discarded.
        /// </summary>
        private void OnServiceChanged() => _ = InvokeAsync(StateHasChanged);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dc-page");

            builder.OpenElement(2, "nav");
            builder.AddAttribute(3, "class", "dc-sidebar");
            // Static markup, written as one block.
            builder.AddMarkupContent(4, "<div class=\"dc-brand\"><img src=\"favicon.png\" alt=\"\" width=\"20\" height=\"20\"> DatabaseChat</div>");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "dc-nav");
            AddLink(builder, 7, "configuration", "⚙\uFE0F Settings");
            AddLink(builder, 8, "aboutNaturalLanguage", "📚 Natural Language");
            AddLink(builder, 9, "aboutDatabaseChat", "ℹ\uFE0F About DatabaseChat");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "main");
            builder.AddAttribute(11, "class", "dc-main");
            // The alert sits above Body only while HasError holds; Title and Message are always
            // shown in it.
            if (StartupStatus.HasError)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "dc-startup-error");
                builder.AddAttribute(14, "role", "alert");
                builder.OpenElement(15, "h5");
                builder.AddContent(16, StartupStatus.Title);
                builder.CloseElement();
                builder.OpenElement(17, "div");
                builder.AddContent(18, StartupStatus.Message);
                builder.CloseElement();
                // Blank details skip the small element.
                if (!string.IsNullOrWhiteSpace(StartupStatus.Details))
                {
                    builder.OpenElement(19, "small");
                    builder.AddContent(20, StartupStatus.Details);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Body keeps sequence 21 whether or not the alert is drawn, so the diff matches it
            // across both states.
            builder.AddContent(21, Body);
            builder.CloseElement();
            builder.CloseElement();

            // The overlay is a sibling placed after the page div, so it is drawn after the page
            // content.
            if (LoadingService.IsLoading)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "dc-loading-overlay");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "dc-loading-box");
                builder.AddMarkupContent(26, "<div class=\"dc-spinner\"></div>");
                builder.OpenElement(27, "div");
                builder.AddContent(28, LoadingService.Message);
                builder.CloseElement();
                // The elapsed time appears only when ShowTime is set.
                if (LoadingService.ShowTime)
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "dc-loading-time");
                    builder.AddContent(31, LoadingService.ElapsedDisplay);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// The region keeps NavLink's inner sequence numbers separate from the caller's, so each
        /// link takes one outer number.
        /// </summary>
        private static void AddLink(RenderTreeBuilder builder, int sequence, string href, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<NavLink>(0);
            builder.AddComponentParameter(1, "href", href);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(link => link.AddContent(3, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Removes the same handler from both services, matching OnInitialized.
        /// </summary>
        public void Dispose()
        {
            LoadingService.OnChange -= OnServiceChanged;
            StartupStatus.OnChange -= OnServiceChanged;
        }
    }
}
