/*
 * Draws a connection-profile modal by hand with RenderTreeBuilder and keeps the chosen master
 * entry as an id in _masterId. Field edits are written straight into the _model parameter.
 * OnParametersSet resets the error and picks the master only when the modal goes from hidden to
 * visible, so re-renders while it is open keep the user's choice. SelectMaster,
 * BuildConnectionString and Save all read SelectedMaster, so they act on the current id. Save
 * checks the required fields, joins the values and raises OnSave and then OnSaved.
 */
using System.Data.Common;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Shared.Llm_Vector;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Host.DatabaseChat.Components.ChatComponents
{
    /// <summary>
    /// Modal that adds or edits one connection profile. The database type comes from the master
    /// list; the connection string is typed directly or built from the model's fields: SQL Server
    /// through IConnectionStringBuilderService, the other types by filling the master entry's sample
    /// string. OnSave receives "connection string||master id||connection id||master connection
    /// id||alias||database type||IsEdit", the order SaveWizard.HandleSave reads.
    /// </summary>
    public class ConnectionStringWizard : ComponentBase
    {
        [Parameter] public bool IsVisible { get; set; }
        [Parameter] public int DatabaseConnectionProfileId { get; set; }
        [Parameter] public List<ConnectionLabel> MasterList { get; set; } = new();
        [Parameter] public List<ConnectionLabel> AliasList { get; set; } = new();
        [Parameter] public EventCallback<string> OnSave { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }
        [Parameter] public EventCallback OnSaved { get; set; }
        [Parameter] public string ActionType { get; set; } = "Add";
        /// <summary>
        /// Edited in place by the inputs and SelectMaster, so the caller's object already holds the
        /// changes before OnSave is raised.
        /// </summary>
        [Parameter] public ConnectionWizardModel _model { get; set; } = new();
        [Parameter] public bool IsEdit { get; set; }

        [Inject] private IConnectionStringBuilderService ConnectionStringBuilder { get; set; } = default!;

        /// <summary>
        /// 0 means no choice, matching the "-- choose --" option's value.
        /// </summary>
        private int _masterId;
        /// <summary>
        /// The previous IsVisible value, used to detect the false-to-true edge that marks an
        /// opening.
        /// </summary>
        private bool _wasVisible;
        private string _error = string.Empty;

        /// <summary>
        /// Null when _masterId is 0 or no longer appears in MasterList.
        /// </summary>
        private ConnectionLabel? SelectedMaster => MasterList?.FirstOrDefault(m => m.Id == _masterId);

        protected override void OnParametersSet()
        {
            // On opening, an edited profile selects the master entry it was created from.
            if (IsVisible && !_wasVisible)
            {
                _error = string.Empty;
                // The first entry in list order that matches either the connection id or the
                // database type wins: if entry A matches only by type and comes before entry B,
                // which matches by id, A is chosen. With no match the id is 0.
                _masterId = MasterList?.FirstOrDefault(m => m.ConnectionId == _model.ConnectionId
                    || string.Equals(m.DatabaseType, _model.Provider, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            }
            _wasVisible = IsVisible;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A hidden modal renders nothing, which also drops the error block.
            if (!IsVisible)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dc-modal-overlay");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "dc-modal-window");
            builder.AddAttribute(4, "role", "dialog");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "dc-modal-header");
            builder.OpenElement(7, "h5");
            // Any ActionType other than exactly "Add" shows the Update title.
            builder.AddContent(8, (ActionType == "Add" ? "🛠\uFE0F Add new" : "🛠\uFE0F Update") + " Connection Profile");
            builder.CloseElement();
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "dc-modal-close bi bi-x-lg");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dc-modal-body");
            // Each AddInput call takes one outer sequence number and opens its own region, so its
            // inner numbers 0 to 8 do not clash with the numbers here.
            AddInput(builder, 15, "Connection Name (alias)", "wizard-alias", _model.AliasName, v => _model.AliasName = v);

            builder.AddMarkupContent(16, "<label for=\"wizard-type\">Database Type</label>");
            builder.OpenElement(17, "select");
            builder.AddAttribute(18, "id", "wizard-type");
            builder.AddAttribute(19, "class", "form-select");
            // The select shows _masterId, so the choice made on opening is preselected.
            builder.AddAttribute(20, "value", BindConverter.FormatValue(_masterId));
            // The option value arrives as a string and SelectMaster parses it.
            builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SelectMaster(e.Value?.ToString())));
            builder.AddMarkupContent(22, "<option value=\"0\">-- choose --</option>");
            foreach (var master in MasterList ?? new List<ConnectionLabel>())
            {
                builder.OpenElement(23, "option");
                builder.AddAttribute(24, "value", master.Id.ToString());
                builder.AddContent(25, master.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();

            AddInput(builder, 26, "Server / Host (or file for SQLite)", "wizard-server", _model.Server, v => _model.Server = v);
            // Text that is not an integer, including empty text, stores null, so "abc" leaves the
            // field blank on the next render.
            AddInput(builder, 27, "Port", "wizard-port", _model.Port?.ToString(), v => _model.Port = int.TryParse(v, out var p) ? p : null);
            AddInput(builder, 28, "Database", "wizard-database", _model.Database, v => _model.Database = v);
            AddInput(builder, 29, "User name", "wizard-user", _model.Username, v => _model.Username = v);
            AddInput(builder, 30, "Password", "wizard-password", _model.Password, v => _model.Password = v, "password");

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "class", "btn btn-secondary btn-sm mt-2");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuildConnectionString));
            builder.AddContent(35, "Build connection string");
            builder.CloseElement();

            builder.AddMarkupContent(36, "<label for=\"wizard-connection\">Connection String</label>");
            builder.OpenElement(37, "textarea");
            builder.AddAttribute(38, "id", "wizard-connection");
            builder.AddAttribute(39, "class", "form-control");
            builder.AddAttribute(40, "rows", "3");
            builder.AddAttribute(41, "value", BindConverter.FormatValue(_model.DirectConnectionString));
            // The binder writes the text into the model on change, and SetUpdatesAttributeName
            // tells the renderer that this handler updates value, so the next diff keeps what the
            // user typed.
            builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this,
                (Action<string?>)(v => _model.DirectConnectionString = v), _model.DirectConnectionString));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // The error shows under the text area until BuildConnectionString runs again or the
            // modal reopens.
            if (!string.IsNullOrEmpty(_error))
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "dc-wizard-error");
                builder.AddContent(45, _error);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "dc-modal-footer");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "btn btn-secondary");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(52, "Cancel");
            builder.CloseElement();
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "btn btn-primary");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddContent(57, "Save");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a label and a bound input inside a region, so every call reuses the same inner
        /// sequence numbers; the setter receives the typed text on change.
        /// </summary>
        private void AddInput(RenderTreeBuilder builder, int sequence, string label, string id, string? value, Action<string?> setter, string type = "text")
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "for", id);
            builder.AddContent(2, label);
            builder.CloseElement();
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "id", id);
            builder.AddAttribute(5, "class", "form-control");
            builder.AddAttribute(6, "type", type);
            builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void SelectMaster(string? value)
        {
            // A value that is not a number, or "0", gives id 0; SelectedMaster is then null and
            // the model keeps whatever provider it had before.
            _masterId = int.TryParse(value, out var id) ? id : 0;
            var master = SelectedMaster;
            if (master == null)
            {
                return;
            }
            // Provider and ConnectionId always follow the chosen entry, in both add and edit mode.
            _model.Provider = master.DatabaseType;
            _model.ConnectionId = master.ConnectionId;
            // A new profile starts from the master entry's sample string.
            if (!IsEdit)
            {
                // In edit mode the existing connection string is kept.
                _model.DirectConnectionString = master.ConnectionString;
            }
        }

        private void BuildConnectionString()
        {
            _error = string.Empty;
            var master = SelectedMaster;
            if (master == null)
            {
                _error = "Please choose a database type.";
                return;
            }
            try
            {
                // The service decides the path; a null database type is passed as "".
                if (ConnectionStringBuilder.CanHandle(master.DatabaseType ?? string.Empty))
                {
                    // ??= keeps an auth mode already set; otherwise a blank username gives
                    // WindowsIntegrated and any username gives SqlUsernamePassword.
                    _model.AuthMode ??= string.IsNullOrWhiteSpace(_model.Username) ? AuthMode.WindowsIntegrated : AuthMode.SqlUsernamePassword;
                    _model.DirectConnectionString = ConnectionStringBuilder.Build(_model);
                    return;
                }
                // The master's sample string is parsed first; a malformed sample throws
                // ArgumentException, which the catch turns into _error.
                var csb = new DbConnectionStringBuilder { ConnectionString = master.ConnectionString };
                // Only keys already in the sample are replaced, and DbConnectionStringBuilder
                // compares keys case-insensitively. If the sample has "Data Source" but neither
                // Host nor Server, the server goes there; a field whose candidate keys are all
                // absent is dropped.
                SetKey(csb, _model.Server, "Host", "Server", "Data Source", "DataSource");
                SetKey(csb, _model.Port?.ToString(), "Port");
                SetKey(csb, _model.Database, "Database", "Initial Catalog", "db");
                SetKey(csb, _model.Username, "Username", "User", "User Id", "UID");
                SetKey(csb, _model.Password, "Password", "PWD");
                _model.DirectConnectionString = csb.ConnectionString;
            }
            catch (Exception ex)
            {
                // Any failure from the service or the parsing is shown in the modal rather than
                // escaping the click handler.
                _error = ex.Message;
            }
        }

        /// <summary>
        /// Sets the first of the keys the builder already contains; a blank value or no matching
        /// key leaves the builder as it is.
        /// </summary>
        private static void SetKey(DbConnectionStringBuilder csb, string? value, params string[] keys)
        {
            var key = keys.FirstOrDefault(csb.ContainsKey);
            if (!string.IsNullOrWhiteSpace(value) && key != null)
            {
                csb[key] = value;
            }
        }

        private async Task Save()
        {
            var master = SelectedMaster;
            // Master, alias and connection string are required; the other fields may be empty.
            if (master == null || string.IsNullOrWhiteSpace(_model.AliasName) || string.IsNullOrWhiteSpace(_model.DirectConnectionString))
            {
                _error = "Please enter a connection name, a database type and a connection string.";
                return;
            }
            // The model's connection id falls back to the master's. The string and alias are
            // trimmed, ints are written as decimal, and IsEdit becomes "True" or "False".
            var args = string.Join("||", _model.DirectConnectionString.Trim(), master.Id, _model.ConnectionId ?? master.ConnectionId,
                master.ConnectionId, _model.AliasName.Trim(), master.DatabaseType, IsEdit);
            // OnSave is awaited before OnSaved, so the save handler finishes before the saved
            // notice.
            await OnSave.InvokeAsync(args);
            await OnSaved.InvokeAsync();
        }

        /// <summary>
        /// Only notifies the parent; visibility and the model are left to it.
        /// </summary>
        private Task Cancel() => OnCancel.InvokeAsync();
    }
}
