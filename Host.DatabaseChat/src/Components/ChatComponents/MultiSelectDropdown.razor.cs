/*
 * Shows a dropdown of checkable items and tracks the selection by the string keys that
 * GetItemValue returns, not by item identity. OnParametersSet rebuilds the key set from
 * SelectedValues each time the parent passes parameters. Each checkbox change edits that set and
 * then sends the matching members of Items, in Items order, back through SelectedValuesChanged for
 * two-way binding.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Host.DatabaseChat.Components.ChatComponents;

public partial class MultiSelectDropdown<TValue> : ComponentBase
{
    [Parameter, EditorRequired]
    public IEnumerable<TValue> Items { get; set; } = Array.Empty<TValue>();

    [Parameter]
    public IEnumerable<TValue> SelectedValues { get; set; } = Array.Empty<TValue>();

    [Parameter]
    public EventCallback<IEnumerable<TValue>> SelectedValuesChanged { get; set; }

    [Parameter]
    public string Placeholder { get; set; } = "Select items";

    [Parameter, EditorRequired]
    public Func<TValue, string> GetItemText { get; set; } = default!;

    [Parameter, EditorRequired]
    public Func<TValue, string> GetItemValue { get; set; } = default!;

    /// <summary>
    /// Each instance gets its own unique default id unless the parent supplies one.
    /// </summary>
    [Parameter]
    public string Id { get; set; } = $"ms_{Guid.NewGuid():N}";

    private bool _open;
    private HashSet<string> _selectedKeys = new();

    protected override void OnParametersSet()
    {
        // Keys are compared ordinally, so "A" and "a" are different items, and duplicate keys
        // collapse into one entry.
        _selectedKeys = SelectedValues
            .Select(GetItemValue)
            .ToHashSet(StringComparer.Ordinal);
    }

    private string ButtonText
    {
        get
        {
            var selectedItems = Items.Where(IsSelected).Select(GetItemText).ToList();

            if (selectedItems.Count == 0)
                return Placeholder;

            return string.Join(", ", selectedItems);
        }
    }

    private void Toggle()
    {
        _open = !_open;
    }

    private bool IsSelected(TValue item)
    {
        return _selectedKeys.Contains(GetItemValue(item));
    }

    private async Task OnItemChanged(TValue item, ChangeEventArgs e)
    {
        var itemValue = GetItemValue(item);
        // Any value other than a boxed true, including null, counts as unchecked.
        var isChecked = e.Value is bool b && b;

        if (isChecked)
            _selectedKeys.Add(itemValue);
        else
            _selectedKeys.Remove(itemValue);

        // The result is rebuilt from Items, so a selected key with no matching item in Items is
        // left out of what the parent receives.
        var selectedItems = Items
            .Where(x => _selectedKeys.Contains(GetItemValue(x)))
            .ToList();

        await SelectedValuesChanged.InvokeAsync(selectedItems);
    }
}
