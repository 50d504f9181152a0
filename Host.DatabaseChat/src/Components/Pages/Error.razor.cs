/*
 * Renders a fixed error heading and message, then a paragraph with a request ID when one is found:
 * the current Activity's Id, or else the HttpContext's TraceIdentifier.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;

namespace Host.DatabaseChat.Components.Pages
{
    /// <summary>
    /// Shown by UseExceptionHandler("/Error") outside Development.
    /// </summary>
    [Route("/Error")]
    public class Error : ComponentBase
    {
        [CascadingParameter]
        private HttpContext? HttpContext { get; set; }

        private string? RequestId { get; set; }

        protected override void OnInitialized() =>
            RequestId = Activity.Current?.Id ?? HttpContext?.TraceIdentifier;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3 class=\"text-danger\">Error.</h3><p>An error occurred while processing your request.</p>");
            // When there is neither a current Activity nor a cascaded HttpContext, RequestId stays
            // null and the whole Request ID paragraph is left out.
            if (!string.IsNullOrEmpty(RequestId))
            {
                builder.OpenElement(1, "p");
                builder.AddMarkupContent(2, "<strong>Request ID:</strong> ");
                builder.OpenElement(3, "code");
                builder.AddContent(4, RequestId);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
