/*
 * Displays one chat message and converts its text from Markdown to HTML with a shared pipeline
 * that has raw HTML disabled, so tags in the text are not rendered as markup.
 */
using DatabaseChat.DataContracts.Models;
using Markdig;
using Microsoft.AspNetCore.Components;

namespace Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;

public partial class ChatMessage : Microsoft.AspNetCore.Components.ComponentBase
{
	[Parameter]
	public global::DatabaseChat.DataContracts.Models.ChatMessage ChatItem { get; set; } = null!;

	private static readonly MarkdownPipeline MessagePipeline = new MarkdownPipelineBuilder().DisableHtml().Build();

	private static string RenderMarkdown(string text) => Markdown.ToHtml(text, MessagePipeline);
}
