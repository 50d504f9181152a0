/*
 * Shows the chat messages passed in. After every render, not only the first, it calls the
 * JavaScript function scrollToBottom on the history element, so newly added messages come into
 * view.
 */
using System.Net.NetworkInformation;
using DatabaseChat.DataContracts.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;


namespace Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;

public partial class ChatHistory : ComponentBase
{
	[Parameter]
	public List<global::DatabaseChat.DataContracts.Models.ChatMessage> Messages { get; set; } = new();

	[Inject]
    private IJSRuntime JS { get; set; } = default!;
	ElementReference historyDiv;

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		await JS.InvokeVoidAsync("scrollToBottom", historyDiv);
	}
}
