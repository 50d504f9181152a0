using Host.DatabaseChat.Components.classes;

namespace Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;

/// <summary>
/// Where "Email for license Key" (settings), "Check for Updates" and "Support" (about) lead: the
/// request goes to the support address through IFeedbackService, which reports failures in its
/// result instead of throwing.
/// </summary>
[Route("/contactUs")]
public partial class ContactUs : BaseClass
{
	private static readonly string[] Purposes = ["License Key", "Updates", "Support"];

	[Inject]
	private IFeedbackService FeedbackService { get; set; } = default!;

	private readonly FeedbackRequest feedback = new() { Type = "Support" };
	private Host.DatabaseChat.Components.Pages.DisplayAMessage? sendMessage;
	private bool _isSending;

	/// <summary>
	/// The saved user's e-mail is read after the first render: local storage needs the browser.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			var data = await _localStorage.GetLocalAsync("user");
			if (!string.IsNullOrWhiteSpace(data))
			{
				feedback.Email = JsonSerializer.Deserialize<Settings>(data)?.Email;
				StateHasChanged();
			}
		}
	}

	private async Task SendAsync()
	{
		_isSending = true;
		var result = await FeedbackService.SendAsync(feedback);
		_isSending = false;

		if (result.Success)
			await sendMessage!.ShowAsync("Your message has been sent. Thank you!", 6000, "success");
		else
			await sendMessage!.ShowAsync("Your message could not be sent: " + result.ErrorMessage, type: "error");
	}
}
