/*
 * Renders one summary card: a header with an icon, a title and an optional count badge, an
 * optional Edit button, and below it either the list of configured values or a "Not configured"
 * placeholder. The parent supplies every input as a parameter and is told about edits through
 * OnEdit; the component keeps no state of its own. The render tree is built by hand in
 * BuildRenderTree. Clicks go from the button through HandleEdit, which checks IsEditEnabled again
 * before invoking the callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Host.DatabaseChat.Components.Pages.NaturalLanguage;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage
{
    public class SummaryItem : ComponentBase
    {
        /// <summary>
        /// Added to every element, including those inside the literal markup strings, so the
        /// component's scoped stylesheet rules match; changing it here alone would leave those
        /// strings on the old value.
        /// </summary>
        private const string ScopeAttribute = "b-653jajmqer";

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public string Icon { get; set; } = string.Empty;

        [Parameter]
        public int Count { get; set; }

        [Parameter]
        public IEnumerable<string> Items { get; set; } = Array.Empty<string>();

        [Parameter]
        public bool IsConfigured { get; set; }

        [Parameter]
        public bool IsEditEnabled { get; set; } = true;

        [Parameter]
        public bool IsDisplayed { get; set; } = true;

        [Parameter]
        public EventCallback OnEdit { get; set; }

        /// <summary>
        /// Used as the button tooltip, so a disabled button still tells the user why it cannot be
        /// clicked.
        /// </summary>
        private string EditToolTip =>
            IsEditEnabled
                ? "Edit this section"
                : "Select at least one Business Subject first.";

        private string SummaryCssClass =>
            IsConfigured
                ? "dc-summary-item dc-summary-item-configured"
                : "dc-summary-item";

        /// <summary>
        /// Sequence numbers are fixed constants tied to each code position so the diff can match
        /// elements across renders; don't compute or reuse them, which is why every loop item
        /// shares 31 to 34.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", SummaryCssClass);
            builder.AddAttribute(2, ScopeAttribute);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "dc-summary-item-header");
            builder.AddAttribute(5, ScopeAttribute);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "dc-summary-item-title");
            builder.AddAttribute(8, ScopeAttribute);

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", Icon);
            builder.AddAttribute(11, ScopeAttribute);
            builder.CloseElement();

            builder.AddMarkupContent(12, "\r\n\r\n            ");

            builder.OpenElement(13, "strong");
            builder.AddAttribute(14, ScopeAttribute);
            builder.AddContent(15, Title);
            builder.CloseElement();

            // Zero or negative counts show no badge: Count 0 renders nothing here, while Count 3
            // renders a badge reading "3".
            if (Count > 0)
            {
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "dc-summary-count");
                builder.AddAttribute(18, ScopeAttribute);
                builder.AddContent(19, Count);
                builder.CloseElement();
            }

            builder.CloseElement();

            // IsDisplayed removes the button entirely, while IsEditEnabled only disables it.
            if (IsDisplayed)
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "class", "dc-summary-edit-button");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleEdit));
                // A false value leaves the disabled attribute off, and a true value adds it.
                builder.AddAttribute(24, "disabled", !IsEditEnabled);
                builder.AddAttribute(25, "title", EditToolTip);
                builder.AddAttribute(26, ScopeAttribute);
                builder.AddMarkupContent(27, "<span class=\"bi bi-pencil\" b-653jajmqer></span>\r\n                Edit\r\n            ");
                builder.CloseElement();
            }

            builder.CloseElement();

            // IsConfigured alone picks the body, so Items is ignored when it is false. An empty
            // Items with IsConfigured true yields an empty values container, not the placeholder.
            if (IsConfigured)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "dc-summary-item-values");
                builder.AddAttribute(30, ScopeAttribute);

                foreach (var item in Items)
                {
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "dc-summary-value");
                    builder.AddAttribute(33, ScopeAttribute);
                    builder.AddContent(34, item);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(35, "<div class=\"dc-summary-empty\" b-653jajmqer>\r\n            Not configured\r\n        </div>");
            }

            builder.CloseElement();
        }

        private async Task HandleEdit()
        {
            // Repeats the disabled check, so a click that still arrives while editing is off never
            // reaches the parent.
            if (!IsEditEnabled)
            {
                return;
            }

            await OnEdit.InvokeAsync();
        }
    }
}
