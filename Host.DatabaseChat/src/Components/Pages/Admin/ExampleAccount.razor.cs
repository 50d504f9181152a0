/*
 * Renders a static help panel for the database assistant. It shows a note on the Explore AI Ideas
 * mode and on @-prefixed connection references, a reminder to review output, an example query, and
 * a sample result table. The content is emitted as three markup blocks in a fixed order with
 * sequence numbers 0–2, and no parameters or data are read. Unlike the about page, it sets no page
 * title, declares no render mode and has no CSS isolation markers.
 */
namespace Host.DatabaseChat.Components.Pages.Admin
{
    public class ExampleAccount : classes.BaseClass
    {
        /// <summary>
        /// The three AddMarkupContent calls are separate frames; any new frame inserted between
        /// them needs a sequence number that keeps the order ascending.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"configuration-help\"><div><h4 style=\"font-weight:bold\">Database Assistant Help Guide</h4></div>\n    <div class=\"gold-divider\"></div>\n\n    <div class=\"qa-history mt-3\"><div class=\"alert alert-warning warning-box mt-3 mb-0\" style=\"margin-bottom:0;\"><span class=\"inline-note\"><strong><span class=\"bi bi-lightbulb me-1\"></span>Explore AI Ideas:</strong>\n                <div class=\"mt-1\">\n                    (Selected Mode: <code>Explore AI Ideas</code>): If your question looks like raw SQL, it's\n                    detected automatically and safety-validated before running. Start a word with <strong>@</strong>\n                    to reference a specific connection, for example <code>@ACCOUNT.sqlserver</code>.\n                </div></span></div>\n\n        <div class=\"container-fluid p-2\"><div style=\"font-weight:bold;\">Important Reminder</div>\n            <div class=\"mt-2\">\n                DatabaseChat can make mistakes. Always review SQL, results, and important business decisions before\n                relying on assistant output.\n            </div></div></div></div>\n\n");

            // The example query uses the @name.provider reference form described in the first
            // block, shown as text only; nothing here runs it.
            builder.AddMarkupContent(1, "<div class=\"alert alert-warning warning-box mt-3 mb-0\" style=\"margin-bottom:0;\"><span class=\"inline-note\"><strong><span class=\"bi bi-lightbulb me-1\"></span>Example Question:</strong>\n        <code>Select * from @ACCOUNT.sqlserver</code></span></div>\n<br>\n\n");

            // The table rows are hard-coded sample values styled with Bootstrap table classes, not
            // results fetched from any connection.
            builder.AddMarkupContent(2, "<div class=\"qa-history mt-3\" style=\"background:none;\"><div class=\"grid-container\"><table class=\"table table-sm table-striped table-bordered align-middle\"><thead><tr><th>Account Id</th>\n                    <th>Account Name</th>\n                    <th>Address1</th>\n                    <th>City</th>\n                    <th>State</th>\n                    <th>Zip Code</th></tr></thead>\n            <tbody><tr><td>1</td>\n                    <td>New York City</td>\n                    <td>123 Broadway</td>\n                    <td>Brooklyn</td>\n                    <td>NY</td>\n                    <td>11234</td></tr>\n                <tr><td>2</td>\n                    <td>Rockland Parts</td>\n                    <td>3903 Ave R</td>\n                    <td>Spring Valley</td>\n                    <td>NY</td>\n                    <td>10965</td></tr>\n                <tr><td>3</td>\n                    <td>Charlotte Supply</td>\n                    <td>903 Bradford Pl</td>\n                    <td>Monroe</td>\n                    <td>NC</td>\n                    <td>28110</td></tr></tbody></table></div>\n\n    <div class=\"dc-note mt-2\">\n        The actual columns and results depend on your configured connection and its schema.\n    </div></div>");
        }
    }
}
