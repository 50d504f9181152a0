/*
 * Fills the fields of the /aboutDatabaseChat page with the database version from the gateway and
 * with runtime, OS and Windows edition details. Initialization subscribes to LoadingService so
 * that its changes trigger a re-render, loads user data, and then gathers the versions. Dispose
 * removes that same subscription.
 */
using System.Data.Common;
using System.Runtime.InteropServices;
using DatabaseChat.Application.Interfaces;
using DatabaseChat.Shared;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Management;

namespace Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;

[Route("/aboutDatabaseChat")]
public partial class AboutDatabaseChat : BaseClass, IDisposable
{
	[Inject]
	private LoadingService LoadingService { get; set; } = default!;

	private string? frameworkDescription;

	private string? versionString;

	private string? osDescription;

	private string? processArchitecture;

	private Version? clrVersion = Environment.Version;
	private string? currentDirectory;

	protected override async Task OnInitializedAsync()
	{
		// Paired with the removal in Dispose, so the service stops calling back into a disposed
		// component.
		LoadingService.OnChange += StateHasChanged;

		await GetUserData();

		var versionInfo = await _databaseChatGateway.GetDatabaseVersion();

		// A failed call and a missing version are handled the same way: the error message goes
		// into _databaseVersion, so the field holds either the version or the error text.
		if (!versionInfo.Success || versionInfo.Data == null)
		{
			_databaseVersion = versionInfo.ErrorMessage;
		}
		else
		{
			_databaseVersion = versionInfo.Data;
		}

		// Any failure here, such as the WMI query on a platform without it, is only logged, and
		// fields set before the failure keep their values.
		try
		{
			// Get the desired information
			currentDirectory = Directory.GetCurrentDirectory();
			frameworkDescription = RuntimeInformation.FrameworkDescription;
			Console.WriteLine("Runtime Framework: " + frameworkDescription);

			clrVersion = System.Environment.Version;
			Console.WriteLine("CLR Version: " + clrVersion?.ToString());


			osDescription = RuntimeInformation.OSDescription;
			// For example, X64 becomes "X64-based PC".
			processArchitecture =  RuntimeInformation.ProcessArchitecture.ToString() + "-based PC";
			Console.WriteLine("OS Description: " + osDescription);
			Console.WriteLine("Process Architecture: " + RuntimeInformation.ProcessArchitecture.ToString());


			// If WMI returns several objects, the last one's Caption ends up in versionString.
			using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem"))
			{
				foreach (ManagementObject obj in searcher.Get())
				{
					Console.WriteLine("Windows Name: " + obj["Caption"]?.ToString());
					Console.WriteLine("Version: " + obj["Version"]?.ToString());
					Console.WriteLine("Build Number: " + obj["BuildNumber"]?.ToString());
					versionString = obj["Caption"].ToString() ?? string.Empty;
				}
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error retrieving .NET version: " + ex.Message);
		}

		StateHasChanged();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
	}

    public void Dispose()
    {
        LoadingService.OnChange -= StateHasChanged;
    }

    private void checkForUpdates()
	{
		NavManager.NavigateTo("/contactUs");
	}

	private void letsContactUs()
	{
		NavManager.NavigateTo("/contactUs");
	}
}
