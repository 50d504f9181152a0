/*
 * Renders the configuration page where a user edits email, first name, AI provider credentials and
 * license key, manages database connection profiles, and clears chat history. The render tree is
 * written by hand. BuildRenderTree lays out the page and hands the form body to BuildSettingsForm
 * through the EditForm child content. It then adds the connection grid, the add-connection wizard
 * and a message component, capturing each rendered component's reference into a field. On the
 * first render, OnAfterRenderAsync loads settings and connection labels behind the loader, tests
 * each selected connection to build the grid rows, then starts the browser tooltips. Each submit
 * button records an action on click, and HandleValidSubmit branches on it to save settings or
 * clear history, while the wizard's save callback rebuilds the grid and navigates away.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Shared;
using DatabaseChat.Shared.Llm_Vector;
using DatabaseChat.Shared.Model;
using Host.DatabaseChat.Components.ChatComponents;
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Pages.Admin;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;

/// <summary>
/// The three routes reach the same page; only the last one fills initialSetup from the URL, so the
/// other two keep its false default and render the normal heading.
/// </summary>
[Route("/configuration")]
[Route("/configuration/setup")]
[Route("/configuration/setup/{initialSetup:bool}")]
[Configuration.InteractiveServerMode]
public class Configuration:BaseClass, IDisposable
{
    /// <summary>
    /// Records which submit button was clicked; the button onclick handlers set it and
    /// HandleValidSubmit reads it, with None meaning neither branch runs.
    /// </summary>
    enum FormAction{
        None, Save, Delete
    }

    /// <summary>
    /// Stamped on every element built here and also written by hand inside each literal markup
    /// string, so styling keyed on this attribute reaches the whole page; changing it means
    /// changing those literals too.
    /// </summary>
    private const string ScopeAttribute = "b-pm0fubb3vn";

    private FormAction actionType;

    /// <summary>
    /// HTML for the registration info icon; it is shown as markup only because the icon sets
    /// data-bs-html to true, otherwise the tags would appear as plain text.
    /// </summary>
    private String RegistrationTooltip
    {
        get
        {
            return @"<b>DatabaseChat Product Registration</b><br><br>
      <b>Information Sent:</b><br>
      • First Name<br>
      • Email Address<br>
      • Database Provider<br><br>
      <b>Never Sent:</b><br>
      • Usernames<br>
      • Passwords<br>
      • Connection Strings<br>
      • SQL Queries<br>
      • Business Data";
        }
    }

    /// <summary>
    /// Bound from the third route; true swaps the heading and notice for the welcome text used
    /// during first-time setup.
    /// </summary>
    [Parameter]
    public bool initialSetup { get; set; } = false;
    /// <summary>
    /// Disables the Clear All History button while true; the finally block of ClearingAllHistory
    /// resets it to false.
    /// </summary>
    private bool _isTesting = false;
    /// <summary>
    /// Holds the message of a failing connection from SettingUpConfiguration; each failing label
    /// overwrites it, so only the last failure remains.
    /// </summary>
    private string errorMessage = string.Empty;
    /// <summary>
    /// Tooltip text for the license input, filled after the first render depending on whether the
    /// stored key matches the temporary license.
    /// </summary>
    private string licenceKeyText = "";
    /// <summary>
    /// Set through reference capture when the wizard renders, so it stays null until then.
    /// </summary>
    private ConnectionStringWizard modalWizard;
    /// <summary>
    /// The grid rows are built from this list in SettingUpConfiguration, and it is also passed to
    /// the wizard as its alias list.
    /// </summary>
    private List<ConnectionLabel> ConnectionLabels => _connectionLabels;
    /// <summary>
    /// Passed to the wizard as its master list and to SaveWizard when a new profile is saved.
    /// </summary>
    private List<ConnectionLabel> ConnectionLabelsMaster => _masterConnectionLabels;

    [Inject]
    private LoadingService LoadingService { get; set; }

    [Inject]
    public IConnectionTester ConnectionTester { get; set; }

    /// <summary>
    /// Wizard model shared with the wizard component and with SaveWizard; OnInitializedAsync puts
    /// it in Add mode.
    /// </summary>
    private ConnectionWizardModel _model = new ConnectionWizardModel();

    /// <summary>
    /// Drives the wizard's IsVisible parameter; SetMode sets it true, and HandleSave and
    /// HandleCancel set it false.
    /// </summary>
    private bool isModalVisible = false;
    /// <summary>
    /// Reference to the rendered grid, assigned through reference capture during rendering.
    /// </summary>
    private ConnectionGrid? _gridList;
    /// <summary>
    /// Toggled by the eye button; it switches the API key input between password and text type and
    /// swaps the icon.
    /// </summary>
    private bool showPassword;
    /// <summary>
    /// Starts as an unrendered instance and is replaced through reference capture by the rendered
    /// component, whose ShowAsync displays the save and clear results.
    /// </summary>
    private DisplayAMessage saveMessage = new DisplayAMessage();
    /// <summary>
    /// A single placeholder row shown in the grid until SettingUpConfiguration replaces the whole
    /// list after the first render.
    /// </summary>
    private List<ConnectionGridRow> ConnectionRows = new List<ConnectionGridRow>
    {
        new()
        {
            Name = "Retrieving Data...please wait",
            AliasName = "",
            HasExistingConnectionString = false,
            ConnectionString = "",
            Role = ""
        }
    };

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders; 13
    /// through 234 belong to BuildSettingsForm, which is why this method resumes at 235 after the
    /// form.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "qa-container");
        builder.AddAttribute(2, "style", "width: 98%;");
        builder.AddAttribute(3, ScopeAttribute);

        // Only the heading and notice differ between first-time setup and normal editing; the rest
        // of the page is identical.
        if (initialSetup)
        {
            // AddMarkupContent inserts raw HTML that the builder does not stamp, so the scope
            // attribute is repeated inside the string itself.
            builder.AddMarkupContent(4, "<div b-pm0fubb3vn><h4 style=\"font-weight:bold\" b-pm0fubb3vn>Welcome to Database Chat Assistant!</h4></div>\r\n        <div class=\"gold-divider\" b-pm0fubb3vn></div>\r\n        ");
            builder.AddMarkupContent(5, "<div class=\"alert alert-warning warning-box mt-3 mb-0\" style=\"margin-bottom:0;\" b-pm0fubb3vn><span class=\"inline-note\" b-pm0fubb3vn><strong b-pm0fubb3vn><span class=\"bi bi-lightbulb me-1\" b-pm0fubb3vn></span>Important:</strong>\r\n                To get started, please fill out the configuration settings below to connect to your database and personalize your experience.\r\n                <strong b-pm0fubb3vn>Settings</strong> page to complete setup.\r\n            </span></div>");
        }
        else
        {
            builder.AddMarkupContent(6, "<div b-pm0fubb3vn><h4 style=\"font-weight:bold\" b-pm0fubb3vn>Configuration Settings</h4></div>\r\n        <div class=\"gold-divider\" b-pm0fubb3vn></div>\r\n        ");
            builder.AddMarkupContent(7, "<div class=\"alert alert-warning warning-box mt-3 mb-0\" style=\"margin-bottom:0;\" b-pm0fubb3vn><span class=\"inline-note\" b-pm0fubb3vn><strong b-pm0fubb3vn><span class=\"bi bi-lightbulb me-1\" b-pm0fubb3vn></span>Important:</strong>\r\n                Update your database connection(s), key, and preferences below. Be sure to save your changes before exiting.\r\n            </span></div>");
        }

        // The form validates SettingsModel with data annotations, and OnValidSubmit fires only
        // when validation passes, so a submit with invalid fields runs neither save nor delete.
        builder.OpenComponent<EditForm>(8);
        builder.AddComponentParameter(9, "Model", SettingsModel);
        builder.AddComponentParameter(10, "FormName", "ConfigurationPage");
        builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
        // The edit context the form passes in is ignored; the body is written by BuildSettingsForm
        // into the builder it receives.
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment<EditContext>)(context => form => BuildSettingsForm(form)));
        builder.CloseComponent();

        builder.AddMarkupContent(235, "\r\n\r\n");
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "style", "height: 300px; overflow-y: auto;");
        builder.AddAttribute(238, ScopeAttribute);
        builder.OpenComponent<ConnectionGrid>(239);
        // SettingUpConfiguration assigns a new list rather than editing this one, so the next
        // render passes the fresh rows to the grid.
        builder.AddComponentParameter(240, "Rows", ConnectionRows);
        builder.AddComponentParameter(241, "ProfileId", SettingsModel.DatabaseConnectionProfileId);
        builder.AddComponentParameter(242, "Settings", SettingsModel);
        builder.AddComponentReferenceCapture(243, grid => _gridList = (ConnectionGrid)grid);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(244, "\r\n\r\n");
        // The wizard is always rendered with profile id 0, the Add action and IsEdit false; only
        // isModalVisible decides whether it shows, and OnSave and OnCancel close it through
        // HandleSave and HandleCancel.
        builder.OpenComponent<ConnectionStringWizard>(245);
        builder.AddComponentParameter(246, "IsVisible", isModalVisible);
        builder.AddComponentParameter(247, "DatabaseConnectionProfileId", 0);
        builder.AddComponentParameter(248, "MasterList", ConnectionLabelsMaster);
        builder.AddComponentParameter(249, "OnSave", EventCallback.Factory.Create<string>(this, HandleSave));
        builder.AddComponentParameter(250, "OnCancel", EventCallback.Factory.Create(this, HandleCancel));
        builder.AddComponentParameter(251, "AliasList", ConnectionLabels);
        builder.AddComponentParameter(252, "ActionType", "Add");
        builder.AddComponentParameter(253, "_model", _model);
        builder.AddComponentParameter(254, "IsEdit", false);
        builder.AddComponentReferenceCapture(255, wizard => modalWizard = (ConnectionStringWizard)wizard);
        builder.CloseComponent();

        builder.AddMarkupContent(256, "\r\n\r\n");
        // Takes no parameters; it is rendered only so that its reference can be captured into
        // saveMessage.
        builder.OpenComponent<DisplayAMessage>(257);
        builder.AddComponentReferenceCapture(258, message => saveMessage = (DisplayAMessage)message);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the form body: email and first name, the AI provider section, the license key, the
    /// connection-profile and registration bar, and the two submit buttons. Inputs bind through
    /// Value, ValueChanged and ValueExpression so the validator can track each field.
    /// </summary>
    private void BuildSettingsForm(RenderTreeBuilder form)
    {
        // Activates the data annotation rules declared on SettingsModel for this form.
        form.OpenComponent<DataAnnotationsValidator>(13);
        form.CloseComponent();
        form.AddMarkupContent(14, "\r\n        ");

        form.OpenElement(15, "div");
        form.AddAttribute(16, "class", "qa-history");
        form.AddAttribute(17, ScopeAttribute);

        form.OpenElement(18, "div");
        form.AddAttribute(19, "class", "container-fluid p-2");
        form.AddAttribute(20, ScopeAttribute);
        form.AddMarkupContent(21, "<span style=\"color:red\" b-pm0fubb3vn>*</span>");
        form.AddMarkupContent(22, "<label b-pm0fubb3vn>Email:</label>\r\n                ");
        form.OpenComponent<InputText>(23);
        form.AddComponentParameter(24, "class", "form-control");
        form.AddComponentParameter(25, "placeholder", "your email");
        form.AddComponentParameter(26, "Value", SettingsModel.Email);
        // The callback first assigns the raw value, then OnEmailChanged trims it in place, so
        // leading and trailing spaces are gone before the next render.
        form.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            SettingsModel.Email = value;
            await OnEmailChanged();
        }));
        form.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => SettingsModel.Email));
        form.CloseComponent();
        form.CloseElement();

        form.AddMarkupContent(29, "\r\n\r\n            ");
        form.OpenElement(30, "div");
        form.AddAttribute(31, "class", "container-fluid p-2");
        form.AddAttribute(32, ScopeAttribute);
        form.AddMarkupContent(33, "<span style=\"color:red\" b-pm0fubb3vn>*</span>");
        form.AddMarkupContent(34, "<label b-pm0fubb3vn>Personalized First Name:</label>\r\n                ");
        form.OpenComponent<InputText>(35);
        form.AddComponentParameter(36, "class", "form-control");
        form.AddComponentParameter(37, "placeholder", "your first name for personalize chatting.");
        form.AddComponentParameter(38, "Value", SettingsModel.FirstName);
        // Same assign-then-trim order as the email field, using OnFirstNameChanged.
        form.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            SettingsModel.FirstName = value;
            await OnFirstNameChanged();
        }));
        form.AddComponentParameter(40, "ValueExpression", (Expression<Func<string>>)(() => SettingsModel.FirstName));
        form.CloseComponent();
        form.CloseElement();

        form.AddMarkupContent(41, "\r\n\r\n            ");
        form.OpenElement(42, "div");
        form.AddAttribute(43, "class", "container-fluid p-2");
        form.AddAttribute(44, ScopeAttribute);
        form.AddMarkupContent(45, "<div class=\"alert alert-warning warning-box mt-3\" b-pm0fubb3vn><span class=\"inline-note\" b-pm0fubb3vn><strong b-pm0fubb3vn><span class=\"bi bi-lightbulb me-1\" b-pm0fubb3vn></span>Note:</strong>\r\n                        Your Artificial Intelligence Connection Information:\r\n                    </span></div>\r\n                ");

        form.OpenElement(46, "div");
        form.AddAttribute(47, ScopeAttribute);

        // Resolve maps the stored provider name to a catalog entry, and that entry's Name is the
        // dictionary key, the same key the three credential change handlers use.
        var provider = AiProviderCatalog.Resolve(KeyValuesModel.ActiveProvider);
        // A provider with no stored credential gets an empty local record so the model, key and
        // URL inputs render blank; this record is never written to the dictionary here, only by a
        // change handler.
        if (!KeyValuesModel.ProviderCredentials.TryGetValue(provider.Name, out var activeCredential))
        {
            activeCredential = new AiProviderCredential(string.Empty, null, null);
        }

        form.OpenElement(48, "table");
        form.AddAttribute(49, "class", "table table-responsive mb-0");
        form.AddAttribute(50, "style", "margin-bottom:0;");
        form.AddAttribute(51, ScopeAttribute);

        form.OpenElement(52, "tr");
        form.AddAttribute(53, ScopeAttribute);
        form.AddMarkupContent(54, "<th width=\"19%\" b-pm0fubb3vn>&nbsp;</th>\r\n                            ");
        form.AddMarkupContent(55, "<th width=\"1%\" b-pm0fubb3vn>&nbsp;<span style=\"color:red; background:none;\" b-pm0fubb3vn>*</span></th>\r\n                            ");
        form.AddMarkupContent(56, "<th width=\"20%\" align=\"left\" b-pm0fubb3vn><label style=\"background:none; color:white;\" b-pm0fubb3vn>Your Selected AI Provider:</label></th>\r\n                            ");
        form.OpenElement(57, "th");
        form.AddAttribute(58, "width", "20%");
        form.AddAttribute(59, ScopeAttribute);
        form.OpenComponent<InputSelect<string>>(60);
        form.AddComponentParameter(61, "class", "form-select");
        form.AddComponentParameter(62, "Value", KeyValuesModel.ActiveProvider);
        // Changing the provider only updates ActiveProvider; the next render resolves it again and
        // shows that provider's stored credential, or a blank one.
        form.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            KeyValuesModel.ActiveProvider = value;
            await OnKeyChanged();
        }));
        form.AddComponentParameter(64, "ValueExpression", (Expression<Func<string>>)(() => KeyValuesModel.ActiveProvider));
        form.AddComponentParameter(65, "ChildContent", (RenderFragment)(options =>
        {
            // One option per catalog entry, valued by Name, which is the value Resolve reads back
            // on the next render.
            foreach (var item in AiProviderCatalog.All)
            {
                options.OpenElement(66, "option");
                options.AddAttribute(67, "value", item.Name);
                options.AddAttribute(68, ScopeAttribute);
                options.AddContent(69, item.DisplayName);
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(70, "\r\n                            ");
        form.AddMarkupContent(71, "<th width=\"20%\" align=\"right\" b-pm0fubb3vn><span style=\"color:red; background:none;\" b-pm0fubb3vn>*</span>Your Provider's Model Name:</th>\r\n                            ");
        form.OpenElement(72, "th");
        form.AddAttribute(73, "width", "20%");
        form.AddAttribute(74, "align", "left");
        form.AddAttribute(75, ScopeAttribute);
        form.OpenComponent<InputText>(76);
        form.AddComponentParameter(77, "class", "form-control");
        // The value comes from the resolved credential record; edits go through OnModelChanged,
        // which stores a new record in the dictionary instead of changing this one.
        form.AddComponentParameter(78, "Value", activeCredential.Model);
        form.AddComponentParameter(79, "ValueExpression", (Expression<Func<string>>)(() => activeCredential.Model));
        form.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, OnModelChanged));
        // The placeholder shows the provider's default model whenever the field is empty, which is
        // the case after OnModelChanged stores blank input as null.
        form.AddComponentParameter(81, "placeholder", provider.DefaultModel);
        form.CloseComponent();
        form.CloseElement();
        form.CloseElement();

        form.AddMarkupContent(82, "\r\n                        ");
        form.OpenElement(83, "tr");
        form.AddAttribute(84, ScopeAttribute);
        form.AddMarkupContent(85, "<th width=\"19%\" b-pm0fubb3vn>Billing Site</th>\r\n                            ");
        form.AddMarkupContent(86, "<th width=\"1%\" b-pm0fubb3vn>&nbsp;<span style=\"color:red; background:none;\" b-pm0fubb3vn>*</span></th>\r\n                            ");
        form.OpenElement(87, "th");
        form.AddAttribute(88, "colspan", "4");
        form.AddAttribute(89, "width", "90%");
        form.AddAttribute(90, ScopeAttribute);
        form.AddContent(91, "\u00A0 ");
        form.AddContent(92, provider.DisplayName);
        form.AddContent(93, " API Key");
        form.CloseElement();
        form.CloseElement();

        form.AddMarkupContent(94, "\r\n                        ");
        form.OpenElement(95, "tr");
        form.AddAttribute(96, ScopeAttribute);
        form.OpenElement(97, "td");
        form.AddAttribute(98, "width", "19%");
        form.AddAttribute(99, ScopeAttribute);
        form.AddMarkupContent(100, "\r\n                                &nbsp;&nbsp;");
        form.OpenComponent<NavLink>(101);
        // Links to the selected provider's billing page, opened in a new tab.
        form.AddComponentParameter(102, "href", provider.BillingUrl);
        form.AddComponentParameter(103, "target", "_blank");
        form.AddComponentParameter(104, "rel", "noopener noreferrer");
        form.AddComponentParameter(105, "style", "background:none; color:#F7D97A; font-weight:bold; ");
        form.AddAttribute(106, "ChildContent", (RenderFragment)(link =>
        {
            link.AddContent(107, "Your billing information");
        }));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(108, "\r\n                            ");
        form.OpenElement(109, "td");
        form.AddAttribute(110, "width", "1%");
        form.AddAttribute(111, ScopeAttribute);
        form.OpenElement(112, "button");
        form.AddAttribute(113, "type", "button");
        form.AddAttribute(114, "style", "background:none;");
        form.AddAttribute(115, "class", "btn btn-outline-secondary");
        form.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePassword));
        form.AddAttribute(117, ScopeAttribute);
        form.OpenElement(118, "i");
        form.AddAttribute(119, "class", "bi " + (showPassword ? "bi-eye-slash" : "bi-eye"));
        form.AddAttribute(120, ScopeAttribute);
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
        form.AddMarkupContent(121, "\r\n                            ");
        form.OpenElement(122, "td");
        form.AddAttribute(123, "colspan", "4");
        form.AddAttribute(124, "width", "90%");
        form.AddAttribute(125, ScopeAttribute);
        form.OpenComponent<InputText>(126);
        form.AddComponentParameter(127, "class", "form-control");
        form.AddComponentParameter(128, "Value", activeCredential.ApiKey);
        form.AddComponentParameter(129, "ValueExpression", (Expression<Func<string>>)(() => activeCredential.ApiKey));
        form.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<string>(this, OnApiKeyChanged));
        // The key is masked unless showPassword is true.
        form.AddComponentParameter(131, "type", showPassword ? "text" : "password");
        form.CloseComponent();
        form.CloseElement();
        form.CloseElement();

        // The server URL rows appear only for providers that need no API key; the placeholder
        // shows the provider's endpoint until a URL is entered.
        if (!provider.RequiresApiKey)
        {
            form.OpenElement(132, "tr");
            form.AddAttribute(133, ScopeAttribute);
            form.AddMarkupContent(134, "<th width=\"19%\" b-pm0fubb3vn>&nbsp;</th>\r\n                                ");
            form.AddMarkupContent(135, "<th width=\"1%\" b-pm0fubb3vn>&nbsp;</th>\r\n                                ");
            form.OpenElement(136, "th");
            form.AddAttribute(137, "colspan", "4");
            form.AddAttribute(138, "width", "90%");
            form.AddAttribute(139, ScopeAttribute);
            form.AddContent(140, "\u00A0 ");
            form.AddContent(141, provider.DisplayName);
            form.AddContent(142, " Server URL");
            form.CloseElement();
            form.CloseElement();
            form.AddMarkupContent(143, "\r\n                            ");
            form.OpenElement(144, "tr");
            form.AddAttribute(145, ScopeAttribute);
            form.AddMarkupContent(146, "<td width=\"19%\" b-pm0fubb3vn>&nbsp;</td>\r\n                                ");
            form.AddMarkupContent(147, "<td width=\"1%\" b-pm0fubb3vn>&nbsp;</td>\r\n                                ");
            form.OpenElement(148, "td");
            form.AddAttribute(149, "colspan", "4");
            form.AddAttribute(150, "width", "90%");
            form.AddAttribute(151, ScopeAttribute);
            form.OpenComponent<InputText>(152);
            form.AddComponentParameter(153, "class", "form-control");
            form.AddComponentParameter(154, "Value", activeCredential.BaseUrl);
            form.AddComponentParameter(155, "ValueExpression", (Expression<Func<string>>)(() => activeCredential.BaseUrl));
            form.AddComponentParameter(156, "ValueChanged", EventCallback.Factory.Create<string>(this, OnBaseUrlChanged));
            form.AddComponentParameter(157, "placeholder", provider.Endpoint);
            form.CloseComponent();
            form.CloseElement();
            form.CloseElement();
        }

        form.CloseElement();

        form.AddMarkupContent(158, "\r\n                    ");
        form.OpenElement(159, "table");
        form.AddAttribute(160, "class", "table table-responsive mb-0");
        form.AddAttribute(161, "style", "margin-bottom:0;");
        form.AddAttribute(162, ScopeAttribute);
        form.AddMarkupContent(163, "<tr b-pm0fubb3vn><th width=\"19%\" b-pm0fubb3vn>License</th>\r\n                            <th width=\"80%\" b-pm0fubb3vn>&nbsp;&nbsp;License Key</th></tr>\r\n                        ");
        form.OpenElement(164, "tr");
        form.AddAttribute(165, ScopeAttribute);
        form.OpenElement(166, "td");
        form.AddAttribute(167, "width", "80%");
        form.AddAttribute(168, ScopeAttribute);
        form.OpenComponent<InputText>(169);
        form.AddComponentParameter(170, "class", "form-control");
        // licenceKeyText is filled only after the first render, so this tooltip is empty on the
        // first render.
        form.AddComponentParameter(171, "title", licenceKeyText);
        form.AddComponentParameter(172, "type", "text");
        form.AddComponentParameter(173, "Value", KeyValuesModel.License);
        form.AddComponentParameter(174, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
        {
            KeyValuesModel.License = value;
            await OnKeyChanged();
        }));
        form.AddComponentParameter(175, "ValueExpression", (Expression<Func<string>>)(() => KeyValuesModel.License));
        form.CloseComponent();
        form.CloseElement();
        form.AddMarkupContent(176, "\r\n                            ");
        form.OpenElement(177, "td");
        form.AddAttribute(178, "width", "19%");
        form.AddAttribute(179, ScopeAttribute);
        form.AddMarkupContent(180, "\r\n                                &nbsp;&nbsp;");
        form.OpenElement(181, "button");
        form.AddAttribute(182, "class", "btn btn-primary");
        // Goes to SendForLicenseKeyAsync, which performs a full-reload navigation to the contact
        // page and sends nothing from here.
        form.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendForLicenseKeyAsync));
        form.AddAttribute(184, ScopeAttribute);
        form.AddMarkupContent(185, "\r\n                                Email for license Key\r\n                            ");
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();
        form.CloseElement();

        form.CloseElement();
        form.CloseElement();

        form.AddMarkupContent(186, "\r\n\r\n        ");
        form.OpenElement(187, "div");
        form.AddAttribute(188, "class", "alert alert-warning warning-box mt-3 mb-0");
        form.AddAttribute(189, "style", "margin-bottom:0;");
        form.AddAttribute(190, ScopeAttribute);
        form.AddMarkupContent(191, "<span class=\"inline-note\" b-pm0fubb3vn><strong b-pm0fubb3vn><span class=\"bi bi-lightbulb me-1\" b-pm0fubb3vn></span>Required:</strong>\r\n                Your Data Connection(s) Information:\r\n            </span>\r\n            &nbsp;&nbsp;\r\n            ");
        form.OpenElement(192, "button");
        form.AddAttribute(193, "class", "btn btn-primary addNew-btn");
        // Only shows the wizard; the profile is saved later through the wizard's OnSave callback.
        form.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode()));
        form.AddAttribute(195, "title", "Build your internal Connection string");
        form.AddAttribute(196, ScopeAttribute);
        // A red asterisk marks the button as required while no connection labels exist.
        if (ConnectionLabels == null || !ConnectionLabels.Any())
        {
            form.AddMarkupContent(197, "<span style=\"color:red\" b-pm0fubb3vn>*</span>");
        }
        form.AddMarkupContent(198, "                🛠\uFE0F Add new Connection Profile\r\n            ");
        form.CloseElement();

        form.AddMarkupContent(199, "\r\n\r\n            ");
        form.OpenElement(200, "span");
        form.AddAttribute(201, "class", "ms-4");
        form.AddAttribute(202, ScopeAttribute);
        form.AddMarkupContent(203, "<strong b-pm0fubb3vn>Product Registration : &nbsp;&nbsp;</strong>");
        // The badge reflects the stored registration flag only; nothing on this page changes it.
        if (SettingsModel.RegistrationNotificationSent)
        {
            form.AddMarkupContent(204, "<span class=\"badge bg-success\" b-pm0fubb3vn><span class=\"bi bi-check-circle-fill me-1\" b-pm0fubb3vn></span>\r\n                        Registered\r\n                    </span>");
        }
        else
        {
            form.AddMarkupContent(205, "<span class=\"badge bg-warning text-dark\" b-pm0fubb3vn><span class=\"bi bi-clock-history me-1\" b-pm0fubb3vn></span>\r\n                        Pending\r\n                    </span>");
        }
        form.CloseElement();

        form.AddMarkupContent(206, "\r\n\r\n            ");
        form.OpenElement(207, "span");
        form.AddAttribute(208, "class", "bi bi-info-circle-fill text-info ms-2");
        // These attributes are read by the initializeTooltips call made after the first render.
        form.AddAttribute(209, "data-bs-toggle", "tooltip");
        form.AddAttribute(210, "data-bs-html", "true");
        form.AddAttribute(211, "data-bs-custom-class", "dc-registration-tooltip");
        form.AddAttribute(212, "title", RegistrationTooltip);
        form.AddAttribute(213, ScopeAttribute);
        form.CloseElement();
        form.CloseElement();

        form.CloseElement();

        form.AddMarkupContent(214, "\r\n    <br b-pm0fubb3vn>\r\n    ");
        form.OpenElement(215, "div");
        form.AddAttribute(216, "class", "qa-history  mb-0");
        form.AddAttribute(217, ScopeAttribute);
        form.AddMarkupContent(218, "        &nbsp;&nbsp;\r\n        ");
        form.OpenElement(219, "button");
        form.AddAttribute(220, "class", "btn btn-info");
        form.AddAttribute(221, "data-bs-dismiss", "off");
        form.AddAttribute(222, "type", "submit");
        // Both buttons are submit buttons; each click handler sets actionType, and
        // HandleValidSubmit then branches on it. This one is disabled while _isTesting is true.
        form.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => actionType = FormAction.Delete));
        form.AddAttribute(224, "disabled", _isTesting);
        form.AddAttribute(225, ScopeAttribute);
        form.AddMarkupContent(226, "\r\n            Clear All History\r\n        ");
        form.CloseElement();
        form.AddMarkupContent(227, "\r\n        &nbsp;&nbsp;&nbsp;&nbsp;\r\n        ");
        form.OpenElement(228, "button");
        form.AddAttribute(229, "class", "btn btn-primary");
        form.AddAttribute(230, "type", "submit");
        form.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => actionType = FormAction.Save));
        form.AddAttribute(232, "role", "button");
        form.AddAttribute(233, ScopeAttribute);
        form.AddContent(234, "Save your changes");
        form.CloseElement();
        form.CloseElement();
    }

    /// <summary>
    /// Puts the wizard model in Add mode and subscribes StateHasChanged to the loader so its
    /// changes re-render this page; Dispose removes the same handler.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _model.Mode = WizardMode.Add;
        LoadingService.OnChange += StateHasChanged;
        StateHasChanged();
    }

    private async Task SendForLicenseKeyAsync()
    {
        NavManager.NavigateTo("/contactUs", forceLoad: true);
    }

    /// <summary>
    /// Unsubscribes from LoadingService so the service stops calling StateHasChanged on this
    /// component once it is disposed.
    /// </summary>
    public void Dispose()
    {
        LoadingService.OnChange -= StateHasChanged;
    }

   /// <summary>
   /// Loading runs only after the first render, so the placeholder row and the empty license
   /// tooltip show until it finishes.
   /// </summary>
   protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await SetupConfiguration();

           // Compares with the temporary license held by the base class; the days value from the
           // base class is built into the tooltip text that the license input shows on the next
           // render.
           if (KeyValuesModel?.License == _theTempLicense)
           {
               licenceKeyText = "This is a Temporary DatabaseChat license key, this key expires in " + _daysToExpire + " days";
           }
           else
           {
               licenceKeyText = "Your DatabaseChat license key";
           }

            // Called after loading finishes, when the elements marked with data-bs-toggle already
            // exist in the browser DOM.
            await _jsRuntime.InvokeVoidAsync("initializeTooltips");
        }
    }

    /// <summary>
    /// Hands the gateway, the injected tester, the label's id, its connection string and its
    /// provider to a new TestConnection helper, passing an empty string as the last argument.
    /// </summary>
    private async Task<ConnectionTestResult> TestConnection(int id, string connectionString, string provider)
    {
        var testConnection = new TestConnection();

        return await testConnection.TestTheConnection(
            _databaseChatGateway,
            ConnectionTester,
            id,
            connectionString,
            provider,
            "");
    }

    /// <summary>
    /// Loads user data, then the master labels, then the labels, and builds the rows only after all
    /// three loads. Each label becomes one grid row; only selected labels are tested, and
    /// unselected ones are marked Failure without a test. Example: a selected label whose test
    /// succeeds gets Happy, one whose test fails gets Failure with the test message in
    /// errorMessage, and an unselected label gets Failure with the verify-settings message.
    /// </summary>
    private async Task SettingUpConfiguration()
    {
        await GetUserData();

        await LoadConnectionLabelMasterAsync();

        await LoadConnectionLabelAsync();

        // Replaces the placeholder list with a new empty one, so the grid receives a different
        // list on the next render.
        ConnectionRows = new List<ConnectionGridRow>();

        foreach (var connection in ConnectionLabels ?? Enumerable.Empty<ConnectionLabel>())
        {
            // Starts as Nottested, but every branch below overwrites it, so no row keeps that
            // value.
            var connectionTestStatus = ConnectionTestStatus.Nottested;
            var status = connectionTestStatus.ToString();

            if (connection.IsSelected)
            {
                var theStatusMessage =
                    await TestConnection(connection.Id, connection.ConnectionString, connection.DatabaseType ?? "sqlserver");

                if (!theStatusMessage.Success)
                {
                    errorMessage = theStatusMessage.Message;
                    connectionTestStatus = ConnectionTestStatus.Failure;
                    status = connectionTestStatus.ToString();
                }
                else
                {
                    connectionTestStatus = ConnectionTestStatus.Happy;
                    status = connectionTestStatus.ToString();
                }
            }
            else
            {
                errorMessage = "Please verify your connection settings.";
                connectionTestStatus = ConnectionTestStatus.Failure;
                status = connectionTestStatus.ToString();
            }

            // The null-conditional operators give per-field defaults: 0 for the id, empty strings
            // for text, false for IsSelected and sqlserver for the type.
            // HasExistingConnectionString is false for a null, empty or whitespace string.
            ConnectionRows.Add(new ConnectionGridRow()
            {
                Id = connection?.Id ?? 0,
                Name = connection?.DisplayName ?? string.Empty,
                IsSelected = connection?.IsSelected ?? false,
                Status = status,
                HasExistingConnectionString = !string.IsNullOrWhiteSpace(connection?.ConnectionString),
                ConnectionString = connection?.ConnectionString ?? string.Empty,
                DatabaseType = connection?.DatabaseType ?? "sqlserver",
                ConnectionId = connection?.ConnectionId ?? string.Empty,
                AliasName = connection?.Alias ?? string.Empty,
                Role = connection?.Role ?? string.Empty,
            });
        }

        // Hides the loader and re-renders from inside the RunAsync callback started by
        // SetupConfiguration.
        LoadingService.Hide();

        StateHasChanged();
    }

    /// <summary>
    /// Runs on the first render and again from HandleSave after a successful wizard save, so the
    /// rows are rebuilt and every selected connection is tested again.
    /// </summary>
    private async Task SetupConfiguration()
    {
        // Runs the load behind the loader. The message tells the user that connection tests may
        // make this slow.
        await LoadingService.RunAsync(async () =>
        {
            await SettingUpConfiguration();
        },
            message: "Preparing DatabaseChat...Loading settings and testing database connections." +
                     "This may take a few moments, depending on database connectivity");
    }
    /// <summary>
    /// Only opens the wizard; the re-render after this click passes IsVisible true to it.
    /// </summary>
    private async Task SetMode()
    {
        isModalVisible = true;

        await Task.CompletedTask;

    }

     /// <summary>
     /// Flips the flag read by the eye icon and by the API key input's type.
     /// </summary>
     private void TogglePassword()
     {
         showPassword = !showPassword;
     }
     /// <summary>
     /// Trims the email already assigned by the input callback, creating a Settings instance first
     /// if none exists; a null email becomes an empty string.
     /// </summary>
     private async Task OnEmailChanged()
     {
         if (SettingsModel == null) SettingsModel = new Settings();
         SettingsModel.Email = SettingsModel?.Email?.Trim() ?? string.Empty;
     }
     
     /// <summary>
     /// Same trimming as OnEmailChanged, applied to the first name.
     /// </summary>
     private async Task OnFirstNameChanged()
     {
         if (SettingsModel == null) SettingsModel = new Settings();
         SettingsModel.FirstName = SettingsModel?.FirstName?.Trim() ?? string.Empty;
     }

     /// <summary>
     /// Completes at once; the provider and license callbacks await it after storing the new value.
     /// </summary>
     private Task OnKeyChanged()
     {
         return Task.CompletedTask;
     }

     /// <summary>
     /// Each credential handler rebuilds the active provider's record and copies the two fields it
     /// leaves unchanged from the existing record. The API key is trimmed, and null becomes an
     /// empty string. Example: key 'x', model 'm' and no URL, given ' y ', become key 'y', model
     /// 'm' and no URL.
     /// </summary>
     private void OnApiKeyChanged(string newApiKey)
     {
         var provider = global::DatabaseChat.Shared.AiProviderCatalog.Resolve(KeyValuesModel.ActiveProvider).Name;
         var existing = KeyValuesModel.ProviderCredentials.TryGetValue(provider, out var c) ? c : null;
         KeyValuesModel.ProviderCredentials[provider] =
             new global::DatabaseChat.Shared.AiProviderCredential((newApiKey ?? string.Empty).Trim(), existing?.Model, existing?.BaseUrl);
     }

     /// <summary>
     /// Blank or whitespace model input is stored as null, which lets the input show the provider's
     /// default model as placeholder. Example: key 'x' with model 'm', given ' ', becomes key 'x'
     /// with a null model, and the URL is kept.
     /// </summary>
     private void OnModelChanged(string newModel)
     {
         var provider = global::DatabaseChat.Shared.AiProviderCatalog.Resolve(KeyValuesModel.ActiveProvider).Name;
         var existing = KeyValuesModel.ProviderCredentials.TryGetValue(provider, out var c) ? c : null;
         KeyValuesModel.ProviderCredentials[provider] =
             new global::DatabaseChat.Shared.AiProviderCredential(existing?.ApiKey ?? string.Empty,
                                                 string.IsNullOrWhiteSpace(newModel) ? null : newModel.Trim(),
                                                 existing?.BaseUrl);
     }

     /// <summary>
     /// Same pattern for the server URL: the input is trimmed and blank input is stored as null,
     /// while the key and model are kept.
     /// </summary>
     private void OnBaseUrlChanged(string newBaseUrl)
     {
         var provider = global::DatabaseChat.Shared.AiProviderCatalog.Resolve(KeyValuesModel.ActiveProvider).Name;
         var existing = KeyValuesModel.ProviderCredentials.TryGetValue(provider, out var c) ? c : null;
         KeyValuesModel.ProviderCredentials[provider] =
             new global::DatabaseChat.Shared.AiProviderCredential(existing?.ApiKey ?? string.Empty,
                                                 existing?.Model,
                                                 string.IsNullOrWhiteSpace(newBaseUrl) ? null : newBaseUrl.Trim());
     }

    /// <summary>
    /// Runs after validation with the action set by the last clicked submit button, and None does
    /// nothing. Save writes settings through SetUserData and shows a six-second success message;
    /// Delete clears history and shows success or error according to the returned flag.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        switch (actionType)
        {
         case FormAction.Save:
             await SetUserData();
             if(saveMessage != null)
                 await saveMessage.ShowAsync("Your settings changes have been saved!",6000,"success");
             break;
         case FormAction.Delete:
             var cleared = await ClearingAllHistory();
             if(saveMessage != null)
                 await saveMessage.ShowAsync(cleared ? "Your History has been cleared!" : "Your History could not be cleared.",6000,cleared ? "success" : "error");
             break;
        }
    }

    /// <summary>
    /// Returns false, leaving QuestionsList unchanged, on a failed response, empty decrypted JSON
    /// or any exception; the finally always clears the loader and the busy flag.
    /// </summary>
    private async Task<bool> ClearingAllHistory()
    {
        try
        {
            // The email is trimmed, and a missing email sends an empty string; the second argument
            // asks for all history to be deleted.
            var response = await _databaseChatGateway.DeleteUserHistory(SettingsModel?.Email?.Trim()??string.Empty, "all");
            if (!response.Success || response.Data == null)
            {
                return false;
            }

            // The response payload is encrypted and must be decrypted before it can be read as
            // JSON.
            var json = await _encryptionService.DecryptAsync(response.Data, CancellationToken.None);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            // The decrypted JSON holds the user's remaining history entries, which become the new
            // question list.
            var questions = JsonSerializer.Deserialize<List<AspNetUserHistoryDto>>(json);
            if (questions == null)
            {
                return false;
            }

            QuestionsList = new List<Models.QuestionModel>();
            foreach (var question in questions)
            {
                // Each entry keeps only its question text and mode.
                QuestionsList.Add(new Models.QuestionModel
                {
                    ItemQuestion = question.Question,
                    Mode = question.Mode
                });
            }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            LoadingService.Hide();
            _isTesting = false;
        }
    }

    private async Task ClearAllHistory()
    {
        _isTesting = true;
        await LoadingService.RunAsync(async () =>
        {
            await ClearingAllHistory();
        },
            message: "Deleting all history...please wait!");
    }

    /// <summary>
    /// Closes the wizard and passes the raw argument string to SaveWizard. The string is split on
    /// '||' and the seventh part goes through Convert.ToBoolean, so it needs at least seven parts
    /// and that part must read as true or false, otherwise the call throws. A non-empty result
    /// without 'error' in any letter case reloads the configuration, and the page then navigates to
    /// /settingsRedirect.
    /// </summary>
    private async Task HandleSave(string args)
    {
        isModalVisible = false;

        var parts = args.Split("||");
        var instance = new SaveWizard(SettingsModel,_model, ConnectionLabelsMaster, _databaseChatGateway, _encryptionService, Convert.ToBoolean(parts[6]),RegistrationService);

        var result = await instance.HandleSave(args);

        if (!string.IsNullOrEmpty(result) && !result.ToLower().Contains("error"))
        {
            await SetupConfiguration();
        }

        NavManager.NavigateTo("/settingsRedirect");
    }

    /// <summary>
    /// Only hides the wizard; nothing entered in it is saved.
    /// </summary>
    private void HandleCancel()
    {
        isModalVisible = false;
    }

    /// <summary>
    /// Exposes the interactive server render mode as an attribute, which this page applies at its
    /// class declaration.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
