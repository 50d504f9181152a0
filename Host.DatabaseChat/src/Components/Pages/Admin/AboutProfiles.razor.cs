/*
 * Renders a fixed help page that explains how a plain-language question becomes SQL, with no
 * parameters, state or data access. It first sets the browser tab title through a PageTitle
 * component and then emits the whole page body as one block of static markup. A private nested
 * attribute applied to the class gives the component interactive server rendering. The SQL and the
 * term mapping on the page are display text only.
 */
namespace Host.DatabaseChat.Components.Pages.Admin
{
    /// <summary>
    /// The attribute is declared below as a private nested type, so this page is its only user; its
    /// Mode property picks interactive server rendering for the component.
    /// </summary>
    [AboutProfiles.InteractiveServerRenderModeAttribute]
    public class AboutProfiles : classes.BaseClass
    {
        /// <summary>
        /// Each builder call carries a sequence number (0–4 here) that the renderer uses to match
        /// frames between renders. The numbers must stay unique and ascending in source order, so a
        /// new frame needs an unused, correctly ordered value rather than a reused one.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            // The title text is passed as the ChildContent render fragment. The lambda gets its
            // own builder, and its sequence number 2 still continues the outer method's numbering.
            builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder titleBuilder) =>
            {
                titleBuilder.AddContent(2, "How DatabaseChat Understands Your Question");
            }
            ));
            // This closes the PageTitle frame opened above. Each OpenComponent needs a matching
            // CloseComponent before sibling markup is added.
            builder.CloseComponent();
            // The body markup that follows puts the b-xz6y8nudrj marker on every element, the
            // scope attribute Blazor CSS isolation uses. Any element added to that string without
            // the marker won't match this component's scoped style rules.
            builder.AddMarkupContent(3, "\r\n\r\n");
            // Inside the pre block, "&gt;" displays as ">" in the SQL; a bare ">" typed here would
            // still render, but keeping entities avoids breaking the markup. The SQL shown
            // illustrates the mapping table above it and is not produced at run time.
            builder.AddMarkupContent(4, "<div class=\"dc-help-page\" b-xz6y8nudrj><section class=\"dc-help-header\" b-xz6y8nudrj><div b-xz6y8nudrj><div class=\"dc-eyebrow\" b-xz6y8nudrj>DatabaseChat Help</div>\r\n            <h1 b-xz6y8nudrj>How DatabaseChat Understands Your Question</h1>\r\n            <p b-xz6y8nudrj>\r\n                DatabaseChat allows you to ask questions using everyday business language\r\n                instead of writing SQL.\r\n            </p></div></section>\r\n\r\n    <section class=\"dc-card\" b-xz6y8nudrj><h2 b-xz6y8nudrj>What Happens Behind the Scenes</h2>\r\n\r\n        <div class=\"dc-flow\" b-xz6y8nudrj><div b-xz6y8nudrj>💬<span b-xz6y8nudrj>Natural Language</span></div>\r\n            <div b-xz6y8nudrj>🧠<span b-xz6y8nudrj>AI Analysis</span></div>\r\n            <div b-xz6y8nudrj>🗂\uFE0F<span b-xz6y8nudrj>Tables & Columns</span></div>\r\n            <div b-xz6y8nudrj>🔗<span b-xz6y8nudrj>Relationships</span></div>\r\n            <div b-xz6y8nudrj>📄<span b-xz6y8nudrj>Generated SQL</span></div>\r\n            <div b-xz6y8nudrj>📊<span b-xz6y8nudrj>Results</span></div></div></section>\r\n\r\n    <section class=\"dc-grid\" b-xz6y8nudrj><div class=\"dc-card\" b-xz6y8nudrj><h2 b-xz6y8nudrj>DatabaseChat Intelligently</h2>\r\n\r\n            <ul class=\"dc-check-list\" b-xz6y8nudrj><li b-xz6y8nudrj>Identifies business terms such as <strong b-xz6y8nudrj>Account</strong>, <strong b-xz6y8nudrj>Invoice</strong>, <strong b-xz6y8nudrj>Customer</strong>, and <strong b-xz6y8nudrj>Product</strong>.</li>\r\n                <li b-xz6y8nudrj>Matches your words to the selected database connection.</li>\r\n                <li b-xz6y8nudrj>Finds the most relevant tables and columns.</li>\r\n                <li b-xz6y8nudrj>Determines relationships between tables automatically.</li>\r\n                <li b-xz6y8nudrj>Builds SQL and returns the results in an easy-to-read grid.</li></ul></div>\r\n\r\n        <div class=\"dc-card\" b-xz6y8nudrj><h2 b-xz6y8nudrj>Tips for Better Results</h2>\r\n\r\n            <ul class=\"dc-tip-list\" b-xz6y8nudrj><li b-xz6y8nudrj>Be specific with your question.</li>\r\n                <li b-xz6y8nudrj>Use business terms whenever possible.</li>\r\n                <li b-xz6y8nudrj>Include filters such as dates, totals, customers, locations, or amounts.</li>\r\n                <li b-xz6y8nudrj>You do not need to know SQL or table names.</li>\r\n                <li b-xz6y8nudrj>DatabaseChat understands common synonyms and business phrases.</li></ul></div></section>\r\n\r\n    <section class=\"dc-card\" b-xz6y8nudrj><h2 b-xz6y8nudrj>Example</h2>\r\n\r\n        <div class=\"dc-example-question\" b-xz6y8nudrj><span b-xz6y8nudrj>Question</span>\r\n            <p b-xz6y8nudrj>How many Account invoices have subtotals over 1000?</p></div>\r\n\r\n        <div class=\"dc-term-grid\" b-xz6y8nudrj><div b-xz6y8nudrj><mark class=\"term-account\" b-xz6y8nudrj>Account</mark>\r\n                <span b-xz6y8nudrj>maps to</span>\r\n                <code b-xz6y8nudrj>dbo.Account</code></div>\r\n\r\n            <div b-xz6y8nudrj><mark class=\"term-invoice\" b-xz6y8nudrj>Invoices</mark>\r\n                <span b-xz6y8nudrj>maps to</span>\r\n                <code b-xz6y8nudrj>dbo.Invoice</code></div>\r\n\r\n            <div b-xz6y8nudrj><mark class=\"term-subtotal\" b-xz6y8nudrj>Subtotals</mark>\r\n                <span b-xz6y8nudrj>maps to</span>\r\n                <code b-xz6y8nudrj>Invoice.SubTotal</code></div>\r\n\r\n            <div b-xz6y8nudrj><mark class=\"term-filter\" b-xz6y8nudrj>Over 1000</mark>\r\n                <span b-xz6y8nudrj>maps to</span>\r\n                <code b-xz6y8nudrj>WHERE Invoice.SubTotal &gt; 1000</code></div></div></section>\r\n\r\n    <section class=\"dc-card\" b-xz6y8nudrj><h2 b-xz6y8nudrj>Generated SQL Example</h2>\r\n\r\n<pre class=\"dc-sql\" b-xz6y8nudrj><code b-xz6y8nudrj>SELECT DISTINCT *\r\nFROM DatabaseTesting.dbo.Account\r\nINNER JOIN DatabaseTesting.dbo.Invoice\r\n    ON DatabaseTesting.dbo.Account.AccountID =\r\n       DatabaseTesting.dbo.Invoice.AccountID\r\nWHERE DatabaseTesting.dbo.Invoice.SubTotal &gt; 1000.00;</code></pre>\r\n\r\n        <div class=\"dc-note\" b-xz6y8nudrj>\r\n            The actual SQL generated may vary based on your data, table relationships,\r\n            selected connection, and the context of your question.\r\n        </div></section></div>");
        }

        /// <summary>
        /// The class is sealed and only overrides Mode. The Mode getter returns the framework's
        /// shared InteractiveServer instance on each read.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : global::Microsoft.AspNetCore.Components.RenderModeAttribute
        {
            public override global::Microsoft.AspNetCore.Components.IComponentRenderMode Mode
                => global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        }
    }
}
