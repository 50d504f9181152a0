using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Host.DatabaseChat.Components.Layout
{
    /// <summary>
    /// Blazor finds this element by its id and sets the components-reconnect-show, -failed and
    /// -rejected classes on it while the circuit is lost; the theme stylesheet shows the matching text.
    /// </summary>
    public class ReconnectModal : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div id=\"components-reconnect-modal\" data-nosnippet><div class=\"dc-loading-box\">"
                + "<div class=\"dc-reconnect-show\"><div class=\"dc-spinner\"></div>Connection lost, reconnecting...</div>"
                + "<div class=\"dc-reconnect-failed\">Could not reconnect. <button class=\"btn btn-primary btn-sm\" onclick=\"Blazor.reconnect()\">Retry</button></div>"
                + "<div class=\"dc-reconnect-rejected\">The session has ended. <button class=\"btn btn-primary btn-sm\" onclick=\"location.reload()\">Reload</button></div>"
                + "</div></div>");
        }
    }
}
