/*
 * Shows a list of database connection profiles in a sortable, paged QuickGrid with a search box,
 * built directly through RenderTreeBuilder calls. The rows arrive as a parameter and are edited in
 * place: the name and connection-string inputs write straight into the row objects. Testing a row
 * goes through LoadingService and stores a status string and any failure message per row id; a
 * successful test then saves the row. Saving serializes the whole row, encrypts it and sends it to
 * the gateway. Editing opens the ConnectionStringWizard, which is always in the tree and shown or
 * hidden through isModalVisible and fed from one shared _model. Deleting stores the row id, waits
 * for a confirmation modal, then calls the gateway and removes the row from Rows.
 */
using Host.DatabaseChat.Components.classes;
using Host.DatabaseChat.Components.Pages;
using Host.DatabaseChat.Components.Pages.Admin;
using Host.DatabaseChat.Components.Pages.Chat.Gpt.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using System.Text.Json;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Shared.Llm_Vector;

namespace Host.DatabaseChat.Components.ChatComponents
{
    /// <summary>
    /// _databaseChatGateway, _jsRuntime, NavManager, _encryptionService, RegistrationService, the
    /// label lists and the alias-loading methods used here are not declared in this class and are
    /// reached through BaseClass.
    /// </summary>
    public class ConnectionGrid : BaseClass
    {
        /// <summary>
        /// Only read when HandleSave builds a SaveWizard. The null! default means the parent has to
        /// supply it.
        /// </summary>
        [Parameter] public Settings Settings { get; set; } = null!;

        /// <summary>
        /// The component works on the very list instance the parent passed in. Inputs change its
        /// row objects, and a successful delete removes entries from it, so the parent sees both
        /// changes.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public List<ConnectionGridRow> Rows { get; set; } = [];
        [Parameter] public int ProfileId { get; set; }
        /// <summary>
        /// Passed through TestConnection to the test helper together with the gateway.
        /// </summary>
        [Inject] public IConnectionTester ConnectionTester { get; set; }
        [Inject]
        private LoadingService LoadingService { get; set; } = null!;

        /// <summary>
        /// Updated on every keystroke by the oninput binder. FilteredConnections reads it on each
        /// render.
        /// </summary>
        private string ConnectionSearchText { get; set; } = string.Empty;

        /// <summary>
        /// Ids of rows whose test is running. InvokeTestRow adds an id before the loader starts,
        /// and the finally block in InvokeTestingRow removes it. BuildConnectionStringCell checks
        /// this set to choose the in-progress markup.
        /// </summary>
        private readonly HashSet<int> _testingRowIds = new();

        /// <summary>
        /// Sort order used by the name column: ascending by AliasName.
        /// </summary>
        private GridSort<ConnectionGridRow> connectionSort = GridSort<ConnectionGridRow>
            .ByAscending(h => h.AliasName);

        /// <summary>
        /// One instance is shared by the Paginator and the QuickGrid so both show the same page.
        /// With 10 items per page, 23 matching rows give three pages: 10, 10 and 3.
        /// </summary>
        private PaginationState connectionPagination = new() { ItemsPerPage = 10 };

        /// <summary>
        /// Latest failure text for each row id. A failed test sets it and a successful one removes
        /// it. GetValueOrDefault returns null for ids with no entry, so the label stays empty.
        /// </summary>
        private readonly Dictionary<int, string> errorMessage = new();

        /// <summary>
        /// Per-row flag that reveals the connection string. An id with no entry counts as hidden.
        /// </summary>
        private readonly Dictionary<int, bool> _visibleRows = [];
        /// <summary>
        /// The component reference captured in BuildRenderTree replaces this instance, so after the
        /// first render messages go to the rendered DisplayAMessage.
        /// </summary>
        private DisplayAMessage saveMessage = new();
        /// <summary>
        /// A single model shared by every row. InvokeWizard overwrites its fields for the row being
        /// edited, and SaveWizard receives the same instance.
        /// </summary>
        private readonly ConnectionWizardModel _model = new ConnectionWizardModel();

        /// <summary>
        /// Cleared by InvokeTestRow before a test and set by InvokeTestingRow once the tester
        /// returns.
        /// </summary>
        private ConnectionTestResult? _testResult;
        private ConnectionStringWizard? modalWizard;
        /// <summary>
        /// Sent as the wizard's IsVisible. InvokeWizard sets it to true; HandleSave and
        /// HandleCancel set it to false.
        /// </summary>
        private bool isModalVisible;
        /// <summary>
        /// These two properties pass the label lists on to the wizard as its AliasList and
        /// MasterList.
        /// </summary>
        private List<ConnectionLabel> ConnectionLabels => _connectionLabels;
        private List<ConnectionLabel> ConnectionLabelsMaster => _masterConnectionLabels;

        /// <summary>
        /// The status fragments below are added with AddMarkupContent, so they are emitted as raw
        /// HTML. FailureMarkup ends at "Failure: " and the actual message follows in a separate
        /// label.
        /// </summary>
        private const string NotTestedMarkup =
            "<span class=\"text-secondary\" style=\"cursor:pointer\" title=\"Data Connection is not tested\">\U0001F5C4\uFE0F \u2794 \u26AA Not tested</span>";

        private const string SuccessMarkup =
            "<span class=\"text-success\" style=\"cursor:pointer\" title=\"Data Connection is good\">\U0001F5C4\uFE0F \u2794 \U0001F60A Success</span>";

        private const string FailureMarkup =
            "<span class=\"text-danger\" style=\"cursor:pointer\" title=\"Data Connection not valid\">\U0001F5C4\uFE0F \u2794 \U0001F61E Failure: </span>";

        private const string InProgressMarkup =
            "<span class=\"text-warning\" style=\"font-weight:bold; cursor:pointer\" title=\"Searching for Data Connection\">\U0001F5C4\uFE0F \u2794 \U0001F50D In Progress...please wait</span>";

        /// <summary>
        /// Rendered in place of the toolbar and grid when Rows is empty.
        /// </summary>
        private const string NoConnectionsMarkup =
            "<div class=\"alert alert-info\" role=\"alert\"><label style=\"color:black;background-color: lightyellow;width: 100%; text-align: center;font-weight: bold;\">No connections added yet! Please click the \"<span style=\"color:red\">*</span> \U0001F6E0\uFE0F Add new Connection Profile\" button to create a new connection profile!</label></div>";

        /// <summary>
        /// Sequence numbers restart inside each helper. OpenRegion gives every helper its own
        /// numbering scope, so those numbers do not clash with the ones used here. The order of
        /// output is: grid container, optional delete modal, message component, wizard.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-container connection-grid-container");

            if (Rows.Count > 0)
            {
                builder.OpenRegion(2);
                BuildConnectionTable(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.AddMarkupContent(3, NoConnectionsMarkup);
            }

            builder.CloseElement();

            // showDeleteModal is set by ShowDeleteModal and cleared by ConfirmDelete or
            // CloseDeleteModal.
            if (showDeleteModal)
            {
                builder.OpenRegion(4);
                BuildDeleteModal(builder);
                builder.CloseRegion();
            }

            builder.OpenComponent<DisplayAMessage>(5);
            // Captures the rendered message component into saveMessage so the action methods can
            // call ShowAsync on it.
            builder.AddComponentReferenceCapture(6, value => saveMessage = (DisplayAMessage)value);
            builder.CloseComponent();

            // The wizard stays in the render tree at all times and only its IsVisible parameter
            // changes, so its component instance is kept between openings.
            builder.OpenComponent<ConnectionStringWizard>(7);
            builder.AddComponentParameter(8, "IsVisible", isModalVisible);
            // The profile id is passed as 0 here. The edited row's real id reaches the wizard
            // through _model.DatabaseConnectionProfileId, which InvokeWizard fills in.
            builder.AddComponentParameter(9, "DatabaseConnectionProfileId", 0);
            builder.AddComponentParameter(10, "MasterList", ConnectionLabelsMaster);
            // OnSave delivers a "||"-separated string, which HandleSave splits.
            builder.AddComponentParameter(11, "OnSave", EventCallback.Factory.Create<string>(this, HandleSave));
            builder.AddComponentParameter(12, "OnCancel", EventCallback.Factory.Create(this, HandleCancel));
            builder.AddComponentParameter(13, "AliasList", ConnectionLabels);
            builder.AddComponentParameter(14, "ActionType", "Update");
            builder.AddComponentParameter(15, "_model", _model);
            builder.AddComponentParameter(16, "IsEdit", true);
            // After the wizard saves, ReloadAsync triggers a re-render of this grid.
            builder.AddComponentParameter(17, "OnSaved", EventCallback.Factory.Create(this, ReloadAsync));
            builder.AddComponentReferenceCapture(18, value => modalWizard = (ConnectionStringWizard)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the toolbar with the search box and paginator, then the QuickGrid that uses the
        /// same pagination state.
        /// </summary>
        private void BuildConnectionTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "connection-toolbar");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "question-toolbar mb-3");

            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "class", "form-control form-control-sm search-box");
            builder.AddAttribute(6, "placeholder", "Search Connection Name...");
            builder.AddAttribute(7, "value", BindConverter.FormatValue(ConnectionSearchText));
            // The binder writes the typed text, using empty instead of null.
            // SetUpdatesAttributeName tells the renderer this event updates "value", so re-renders
            // don't overwrite what the user is typing.
            builder.AddAttribute(8, "oninput", EventCallback.Factory.CreateBinder(this,
                (Action<string?>)(value => ConnectionSearchText = value ?? string.Empty), ConnectionSearchText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenComponent<Paginator>(9);
            builder.AddComponentParameter(10, "State", connectionPagination);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<QuickGrid<ConnectionGridRow>>(11);
            // FilteredConnections is evaluated again on each render, so the grid follows the
            // current search text.
            builder.AddComponentParameter(12, "Items", FilteredConnections);
            builder.AddComponentParameter(13, "Class", "table table-striped table-hover align-middle my-grid dc-sticky-builder");
            builder.AddComponentParameter(14, "Pagination", connectionPagination);
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Defines four columns. Only the first one is sortable.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TemplateColumn<ConnectionGridRow>>(0);
            builder.AddComponentParameter(1, "Title", "Connection Name");
            builder.AddComponentParameter(2, "SortBy", connectionSort);
            builder.AddComponentParameter(3, "Sortable", true);
            builder.AddComponentParameter(4, "ChildContent",
                (RenderFragment<ConnectionGridRow>)(row => cell => BuildNameCell(cell, row)));
            builder.CloseComponent();

            builder.OpenComponent<PropertyColumn<ConnectionGridRow, string>>(5);
            // This column shows row.Name under the title "Database Provider".
            builder.AddComponentParameter(6, "Property", (Expression<Func<ConnectionGridRow, string>>)(x => x.Name));
            builder.AddComponentParameter(7, "Title", "Database Provider");
            builder.CloseComponent();

            builder.OpenComponent<TemplateColumn<ConnectionGridRow>>(8);
            builder.AddComponentParameter(9, "Title", "Connection profiles");
            builder.AddComponentParameter(10, "ChildContent",
                (RenderFragment<ConnectionGridRow>)(row => cell => BuildConnectionStringCell(cell, row)));
            builder.CloseComponent();

            builder.OpenComponent<TemplateColumn<ConnectionGridRow>>(11);
            builder.AddComponentParameter(12, "Title", "Actions");
            builder.AddComponentParameter(13, "ChildContent",
                (RenderFragment<ConnectionGridRow>)(row => cell => BuildActionsCell(cell, row)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Writes row.AliasName when the input's change event fires, not on each keystroke. The
        /// change stays local until the row's save button is clicked.
        /// </summary>
        private void BuildNameCell(RenderTreeBuilder builder, ConnectionGridRow row)
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "class", "form-control");
            builder.AddAttribute(2, "type", "text");
            builder.AddAttribute(3, "title", row.AliasName);
            builder.AddAttribute(4, "placeholder", "Accounts");
            builder.AddAttribute(5, "style", "width:95%;");
            builder.AddAttribute(6, "value", BindConverter.FormatValue(row.AliasName));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this,
                (Action<string?>)(value => row.AliasName = value), row.AliasName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        private void BuildConnectionStringCell(RenderTreeBuilder builder, ConnectionGridRow row)
        {
            // One flag drives the eye icon, the input type and the disabled state. A hidden string
            // is both masked and disabled, so the user must reveal it before editing.
            var visible = IsVisible(row.Id);

            builder.OpenElement(0, "i");
            builder.AddAttribute(1, "class", "bi " + (visible ? "bi-eye-slash" : "bi-eye"));
            builder.AddAttribute(2, "style", "cursor:pointer; width:5%;");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleVisibility(row.Id)));
            builder.CloseElement();

            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "class", "form-control");
            builder.AddAttribute(6, "type", visible ? "text" : "password");
            builder.AddAttribute(7, "title", row.ConnectionString);
            builder.AddAttribute(8, "disabled", !visible);
            builder.AddAttribute(9, "placeholder", "Data Source=...;Initial Catalog=...;Integrated Security=True;Encrypt=True;Trust Server Certificate=True");
            builder.AddAttribute(10, "style", "width:95%;");
            builder.AddAttribute(11, "value", BindConverter.FormatValue(row.ConnectionString));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this,
                (Action<string?>)(value => row.ConnectionString = value), row.ConnectionString));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // Checks run in order. A blank status shows "not tested" even if a test is running.
            // InvokeTestingRow sets the status to Nottested before it awaits, so the in-progress
            // branch can match. For example, a row with an empty status whose test starts shows
            // Nottested, and then in-progress while its id is in _testingRowIds. Any status text
            // that matches no enum name falls through to "not tested".
            if (string.IsNullOrWhiteSpace(row.Status))
            {
                builder.AddMarkupContent(13, NotTestedMarkup);
            }
            else if (_testingRowIds.Contains(row.Id))
            {
                builder.AddMarkupContent(14, InProgressMarkup);
            }
            else if (row.Status == ConnectionTestStatus.Nottested.ToString())
            {
                builder.AddMarkupContent(15, NotTestedMarkup);
            }
            else if (row.Status == ConnectionTestStatus.Happy.ToString())
            {
                builder.AddMarkupContent(16, SuccessMarkup);
            }
            else if (row.Status == ConnectionTestStatus.Failure.ToString())
            {
                // Each failed row shows the message of its own most recent test.
                builder.AddMarkupContent(17, FailureMarkup);
                // AddContent escapes the message text, unlike the markup constants.
                builder.OpenElement(18, "label");
                builder.AddContent(19, errorMessage.GetValueOrDefault(row.Id));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(20, NotTestedMarkup);
            }
        }

        /// <summary>
        /// Five buttons, in order: rerun the wizard, test, copy, save, delete. "all: unset" removes
        /// the default button styling so each one shows as an icon.
        /// </summary>
        private void BuildActionsCell(RenderTreeBuilder builder, ConnectionGridRow row)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "style", "all: unset; cursor:pointer;");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeWizard(row)));
            builder.AddAttribute(3, "title", "Re-Run '" + row.AliasName + "' Wizard Connection Profile");
            builder.AddContent(4, "\U0001F6E0\uFE0F");
            builder.CloseElement();

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "style", "all: unset; cursor:pointer;");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeTestRow(row)));
            builder.AddAttribute(8, "title", "Test the '" + row.AliasName + "' Connection Profile");
            builder.AddMarkupContent(9, "<i class=\"bi bi-database-check\"></i>");
            builder.CloseElement();

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "style", "all: unset; cursor:pointer;");
            builder.AddAttribute(12, "class", "bi bi-copy");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeCopyRow(row)));
            builder.AddAttribute(14, "title", "Copy this Connection Profile");
            builder.CloseElement();

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "style", "all: unset; cursor:pointer;");
            builder.AddAttribute(17, "class", "bi bi-save");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeSaveRow(row)));
            builder.AddAttribute(19, "title", "Save the '" + row.AliasName + "' data row changes");
            builder.CloseElement();

            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "style", "all: unset; cursor:pointer;");
            builder.AddAttribute(22, "class", "bi bi-trash");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDeleteModal(row)));
            builder.AddAttribute(24, "title", "Delete this Connection string");
            builder.CloseElement();
        }

        /// <summary>
        /// Both the header close button and Cancel call CloseDeleteModal. Only the Delete button
        /// calls ConfirmDelete.
        /// </summary>
        private void BuildDeleteModal(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"modal-backdrop fade show\"></div>");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "modal fade show d-block");
            builder.AddAttribute(3, "tabindex", "-1");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-content");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.AddMarkupContent(10, "<h5 class=\"modal-title\">Confirm Delete</h5>");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn-close");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(15, "<div class=\"modal-body\">\r\n                    Are you sure you want to delete this item?\r\n                </div>");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "modal-footer");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn btn-secondary");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDeleteModal));
            builder.AddContent(21, "Cancel");
            builder.CloseElement();

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn-danger");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            builder.AddContent(25, "Delete");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs every time the parameters are set. The alias list loads only when the first row has
        /// an AliasName. The master list loads only while it is null or empty, so once filled it is
        /// not fetched again.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (Rows is not null && Rows.Count > 0)
            {
                if (!string.IsNullOrEmpty(Rows.FirstOrDefault()?.AliasName))
                {
                    await GetAliasListAsync();

                    if (ConnectionLabelsMaster == null || !ConnectionLabelsMaster.Any())
                    {
                        await LoadConnectionLabelMasterAsync();
                    }
                }
            }
        }

        private bool IsVisible(int id) => _visibleRows.TryGetValue(id, out var v) && v;
        /// <summary>
        /// Flips the stored flag. The first click on an id with no entry stores true, and the next
        /// click stores false.
        /// </summary>
        private void ToggleVisibility(int id) => _visibleRows[id] = !IsVisible(id);

        /// <summary>
        /// Copies the row into the shared _model in Edit mode and opens the wizard. A null row
        /// changes nothing.
        /// </summary>
        private async Task InvokeWizard(ConnectionGridRow row)
        {
            if (row is null)
            {
                return;
            }

            _model.Mode = WizardMode.Edit;
            _model.AliasName = row.AliasName;
            _model.Provider = row.DatabaseType;
            _model.ConnectionId = row.ConnectionId;
            _model.DirectConnectionString = row.ConnectionString;
            _model.DatabaseConnectionProfileId = row.Id;

            isModalVisible = true;

            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs inside LoadingService.RunAsync, called from InvokeTestRow.
        /// </summary>
        private async Task InvokeTestingRow(ConnectionGridRow row)
        {
            if (row is null)
                return;

            row.Status = ConnectionTestStatus.Nottested.ToString();

            try
            {
                // The provider defaults to "sqlserver" when DatabaseType is null. InvokeTestRow
                // has already rejected blank connection strings.
                var result = await TestConnection(row.Id, row.ConnectionString!, row.DatabaseType ?? "sqlserver");
                _testResult = result;

                if (!result.Success)
                {
                    // A failed test keeps the message for the failure label and returns early; the
                    // finally block still runs.
                    errorMessage[row.Id] = result.Message;
                    row.Status = ConnectionTestStatus.Failure.ToString();

                    return;
                }

                // A successful test clears any old failure text, marks the row selected and saves
                // it. The save also navigates away.
                errorMessage.Remove(row.Id);
                row.Status = ConnectionTestStatus.Happy.ToString();

                row.IsSelected = true;

                await InvokeSaveRow(row);
            }
            finally
            {
                // Runs on every outcome, exceptions included: it clears the in-progress mark,
                // hides the loader, and shows the row's status text, which is also passed as
                // ShowAsync's third argument.
                _testingRowIds.Remove(row.Id);
                LoadingService.Hide();

                if (saveMessage is not null)
                {
                    if (row.Status == ConnectionTestStatus.Failure.ToString())
                    {
                        await saveMessage.ShowAsync(
                        $"Your selected connection '{row.AliasName ?? "Unknown"}' has been tested, Status: {row.Status ?? "Unknown"}!",
                        6000,
                        row.Status);
                    }
                    else
                    {
                        await saveMessage.ShowAsync(
                        $"Your selected connection '{row.AliasName ?? "Unknown"}' has been tested, Status: {row.Status ?? "Unknown"}!",
                        6000,
                        row.Status);
                    }
                }
            }
        }

        /// <summary>
        /// Hands the gateway, tester, row id, connection string and provider to a new
        /// TestConnection helper, with an empty profile-id string.
        /// </summary>
        private async Task<ConnectionTestResult> TestConnection(int id, string connectionString, string provider)
        {
            var connectionProfileId = string.Empty;
            return await new TestConnection().TestTheConnection(_databaseChatGateway, ConnectionTester, id, connectionString!,
                provider!, connectionProfileId);
        }

        /// <summary>
        /// A blank connection string returns without testing or changing the status. The id is
        /// added before the loader starts, so the cell can show the in-progress markup during the
        /// test.
        /// </summary>
        private async Task InvokeTestRow(ConnectionGridRow row)
        {
            if (string.IsNullOrWhiteSpace(row.ConnectionString)) return;

            _testResult = null; // clear previous result

            _testingRowIds.Add(row.Id);

            await LoadingService.RunAsync(async () =>
            {
                await InvokeTestingRow(row);

            }, message: $"Testing Connection to '{row.Name}'...please wait!");
        }

        private async Task InvokeCopyRow(ConnectionGridRow row)
        {
            // Calls a JavaScript function named copyToClipboard through JS interop, passing an
            // empty string when the connection string is null.
            await _jsRuntime.InvokeVoidAsync("copyToClipboard", row.ConnectionString ?? string.Empty);

            if (saveMessage is not null)
            {
                await saveMessage.ShowAsync($"Your selected connection '{row.AliasName ?? "Unknown"}' has been copied!",
                6000,
                "success");
            }
        }

        /// <summary>
        /// Serializes the whole row, including Status and IsSelected, and encrypts it with the
        /// fixed mode "NaturalLanguage" and server "sqlserver", whatever the row's DatabaseType is.
        /// Any unsuccessful, null or blank result returns without a message. Exceptions are only
        /// written to the console.
        /// </summary>
        private async Task InvokeSaveRow(ConnectionGridRow row)
        {
            try
            {
                var plainJson = JsonSerializer.Serialize(row);

                var envelope = await EncryptPlainText(plainJson,
                    mode: "NaturalLanguage",
                    server: "sqlserver");
                var saveResult = await _databaseChatGateway.SaveConnectionString(envelope);

                if (!saveResult.Success)
                {
                    return;
                }

                if (saveResult.Data is null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(saveResult.Data))
                {
                    return;
                }

                // Hides the loader before the confirmation message, so the message is not shown
                // under the loading overlay.
                LoadingService.Hide();

                if (saveMessage is not null)
                {
                    await saveMessage.ShowAsync("Your selected connection has been saved",
                    6000,
                    "info");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Deleting connection string issue for: {row.Id}, error: {ex.Message}");
            }
            finally
            {
                // In finally, so the navigation to "/settingsRedirect" happens after success,
                // early return or exception alike.
                NavManager.NavigateTo("/settingsRedirect", forceLoad: false);
            }

            StateHasChanged();
        }

        /// <summary>
        /// Closes the wizard, then builds a SaveWizard whose boolean flag is read from the seventh
        /// "||" field. For example, "a||b||c||d||e||f||true" gives detailsArgs[6] = "true", so the
        /// flag is true. Fewer than seven fields throws IndexOutOfRangeException, and text other
        /// than true/false throws FormatException.
        /// </summary>
        private async Task HandleSave(string args)
        {
            isModalVisible = false; // hide modal after save

            var detailsArgs = args.Split("||");

            var handler = new SaveWizard(
                Settings,
                _model,
                ConnectionLabelsMaster,
                _databaseChatGateway, _encryptionService,
                Convert.ToBoolean(detailsArgs[6]), RegistrationService);

            await handler.HandleSave(args);
        }

        /// <summary>
        /// Only hides the wizard; _model keeps the values InvokeWizard copied into it.
        /// </summary>
        private void HandleCancel()
        {
            isModalVisible = false; // close modal
        }

        public async Task ReloadAsync()
        {
            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, so this can be
            // awaited from a callback outside it.
            await InvokeAsync(StateHasChanged); // refresh UI if needed
        }

        private IQueryable<ConnectionGridRow> FilteredConnections
        {
            get
            {
                // Trimming means " prod " searches for "prod". A blank search returns every row.
                var search = ConnectionSearchText?.Trim();

                return Rows
                    .Where(h =>
                    {
                        if (string.IsNullOrWhiteSpace(search))
                            return true;

                        // Case-insensitive substring match on the alias or the connection string,
                        // with null treated as empty. "prod" matches the alias "Prod-Main", and it
                        // also matches a hidden connection string that contains "PROD".
                        return
                            (h.AliasName ?? "")
                                .Contains(search, StringComparison.OrdinalIgnoreCase) ||

                            (h.ConnectionString ?? "")
                                .Contains(search, StringComparison.OrdinalIgnoreCase);
                    })
                    .AsQueryable();
            }
        }

        /// <summary>
        /// Sends a trimmed, lower-cased, space-free id to the gateway. An unsuccessful, null or
        /// blank result shows an error and returns. Success removes the row locally. Either way the
        /// loader is hidden in finally.
        /// </summary>
        private async Task DeletingConnectionString(string id)
        {
            try
            {
                var result = await _databaseChatGateway.DeleteConnectionString(id.Trim().ToLower().Replace(" ", ""));

                if (!result.Success || result.Data is null || string.IsNullOrWhiteSpace(result.Data))
                {
                    if (saveMessage is not null)
                    {
                        // The error text uses result.Data first, then result.ErrorMessage, then
                        // "Unknown error.".
                        await saveMessage.ShowAsync("Unable to delete this connection: " + (result.Data ?? result.ErrorMessage ?? "Unknown error."),
                        6000,
                        "danger");
                    }

                    return;
                }

                // Parses the original id. A numeric id drops the matching rows from Rows so the
                // grid updates without a reload; a non-numeric id skips the local removal.
                if (int.TryParse(id, out var deletedId))
                {
                    Rows.RemoveAll(r => r.Id == deletedId);
                }

                if (saveMessage is not null)
                {
                    await saveMessage.ShowAsync("Your selected connection has been deleted",
                    6000,
                    "info");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Deleting connection string issue for: " + id + ", error: " + ex.Message);
            }
            finally
            {
                LoadingService.Hide();
            }

            // Notify the UI
            StateHasChanged();
        }

        /// <summary>
        /// Delete-modal state: whether the modal is shown, and the id string of the row waiting for
        /// confirmation.
        /// </summary>
        private bool showDeleteModal;
        private string? itemToDelete;

        private async Task ShowDeleteModal(ConnectionGridRow row)
        {
            // The id is stored as a string because DeletingConnectionString takes a string.
            itemToDelete = row.Id.ToString();
            showDeleteModal = true;
        }

        /// <summary>
        /// Runs the delete under the loader and then clears the pending id. A null id is only
        /// logged. The modal is closed in both cases.
        /// </summary>
        private async Task ConfirmDelete()
        {
            if (itemToDelete is not null)
            {
                await LoadingService.RunAsync(async () =>
                {
                    await DeletingConnectionString(itemToDelete);
                }, message: "Deleting connection String...please wait");

                itemToDelete = null;
            }
            else
            {
                Console.WriteLine("ConfirmDelete: itemToDelete was null when the Delete button was clicked.");
            }

            showDeleteModal = false;
        }

        /// <summary>
        /// Leaves itemToDelete set; the next ShowDeleteModal call overwrites it.
        /// </summary>
        private void CloseDeleteModal()
        {
            showDeleteModal = false;
        }
    }
}
