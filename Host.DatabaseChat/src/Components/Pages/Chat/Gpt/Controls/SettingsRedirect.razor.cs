/*
 * Routable component that sends a visit to /settingsRedirect on to /configuration, navigating
 * during initialization and again after its first render, without a full page reload.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Host.DatabaseChat.Components.classes;

namespace Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;

[Route("/settingsRedirect")]
[SettingsRedirect.InteractiveServerRenderModeAttribute]
public class SettingsRedirect : BaseClass
{
    protected override async Task OnInitializedAsync()
    {
        NavManager.NavigateTo("/configuration", forceLoad: false);
    }
    
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            NavManager.NavigateTo("/configuration", forceLoad: false);
        }
    }

    /// <summary>
    /// Private attribute subclass that pins this component to interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
