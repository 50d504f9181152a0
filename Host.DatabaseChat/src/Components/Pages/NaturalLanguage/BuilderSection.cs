/*
 * Renders a collapsible section made of a header button and a content area. The button shows an
 * icon, title, description, an optional count badge and a chevron. The section keeps no open state
 * of its own: a click only invokes OnToggle, and the view changes when the parent passes a new
 * IsOpen value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Host.DatabaseChat.Components.Pages.NaturalLanguage
{
    public class BuilderSection : ComponentBase
    {
        /// <summary>
        /// Added with no value to every element rendered here, including the button, so styles
        /// keyed on this attribute match each of them.
        /// </summary>
        private const string ScopeAttribute = "b-85yn3jvpfx";
        /// <summary>
        /// Raw whitespace between the inline header spans, so the browser shows a gap between them.
        /// </summary>
        private const string HeaderSpacing = "\r\n\r\n        ";

        [Parameter]
        public int Count { get; set; }

        [Parameter]
        public bool IsOpen { get; set; }

        [Parameter]
        public EventCallback OnToggle { get; set; }

        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public string Icon { get; set; } = string.Empty;

        [Parameter]
        public string Description { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            OpenScoped(builder, 0, "section", "dc-builder-section");

            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "dc-builder-section-header");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggle));
            builder.AddAttribute(7, ScopeAttribute);

            OpenScoped(builder, 8, "span", "dc-builder-section-icon");
            // Icon becomes the class list of the inner span, so it must hold CSS class names
            // rather than text.
            OpenScoped(builder, 11, "span", Icon);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(14, HeaderSpacing);

            OpenScoped(builder, 15, "span", "dc-builder-section-name");
            builder.AddContent(18, Title);
            builder.CloseElement();

            builder.AddMarkupContent(19, HeaderSpacing);

            OpenScoped(builder, 20, "span", "dc-builder-section-description");
            builder.AddContent(23, Description);
            builder.CloseElement();

            // A zero or negative Count leaves the badge out entirely.
            if (Count > 0)
            {
                OpenScoped(builder, 24, "span", "dc-builder-section-count");
                builder.AddContent(27, Count);
                builder.CloseElement();
            }

            OpenScoped(builder, 28, "span", "dc-builder-section-toggle");
            OpenScoped(builder, 31, "span", "bi " + (IsOpen ? "bi-chevron-up" : "bi-chevron-down"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // While closed, ChildContent is not rendered at all, so its components leave the
            // render tree instead of being hidden.
            if (IsOpen)
            {
                OpenScoped(builder, 34, "div", "dc-builder-section-content");
                builder.AddContent(37, ChildContent);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Uses three consecutive sequence numbers: the element, then the class, then the scope
        /// attribute. Callers therefore step by three; for example, 8 uses 8 to 10, so the next
        /// call starts at 11. The caller must close the element.
        /// </summary>
        private static void OpenScoped(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
        {
            builder.OpenElement(sequence, elementName);
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, ScopeAttribute);
        }
    }
}
