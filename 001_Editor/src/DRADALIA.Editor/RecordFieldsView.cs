using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;

using System;
// The record's inspector: its fields as a collapsed tree. Collapsed children
// are materialised only when their parent is opened, and deeper levels keep
// that rule recursively.

using System.Collections.Generic;
using DRADALIA.Core;
using DRADALIA.Plugins;

namespace DRADALIA.Editor;

public partial class RecordFieldsView : Tree
{
    private static readonly Color LinkColor = new(0.50f, 0.72f, 1.00f);
    private static readonly Color MissingLinkColor = new(0.50f, 0.72f, 1.00f, 0.6f);
    private const int PageSize = 256;

    /// <summary>
    /// An item is in here only while its children are still unbuilt; the entry is removed the first
    /// time the item is expanded.
    /// </summary>
    private readonly Dictionary<TreeItem, Action<TreeItem>> _pending = new();
    private Func<RecordId, bool> _exists = (_) => false;

    public RecordFieldsView()
    {
        Columns = 3;
        HideRoot = true;
        ColumnTitlesVisible = true;
        SetColumnTitle(0, "Field");
        SetColumnTitle(1, "Value");
        SetColumnTitle(2, "Set by");
        SetColumnExpandRatio(0, 2);
        SetColumnExpandRatio(1, 3);
        SetColumnExpand(2, false);
        SetColumnCustomMinimumWidth(2, 140);
        SelectMode = SelectModeEnum.Single;
        ItemCollapsed += OnItemCollapsed;
        ItemActivated += () =>
        {
            var text = GetSelected()?.GetMetadata(1).AsString();
            RecordId id = default;
            if (!string.IsNullOrEmpty(text) && RecordId.TryParse(text, out id)) Opened?.Invoke(id);
        };
    }

    // A link cell's value opens that record.
    public event Action<RecordId>? Opened;

    public void Show(JsonObject record, Func<string, IReadOnlyList<string>> setBy, Func<RecordId, bool> exists)
    {
        Clear();
        // Clear frees every item, so fills keyed by the old items are dropped with them.
        _pending.Clear();
        _exists = exists;
        var root = CreateItem();
        if (record == null) return;
        foreach (var (key, node) in record)
        {
            // The record's own id is shown as plain text, so it gets no link metadata and
            // double-clicking it opens nothing.
            var row = key == "id" ? Add(root, key, node?.ToString()) : Add(root, key, node);
            row.SetText(2, string.Join(" → ", setBy(key)));
        }
    }

    private TreeItem Add(TreeItem parent, string name, string? text)
    {
        var item = CreateItem(parent);
        item.SetText(0, name);
        item.SetText(1, text ?? "");
        return item;
    }

    private TreeItem Add(TreeItem parent, string name, JsonNode node)
    {
        RecordId id = default;
        var item = Add(parent, name, Value(node));
        item.SetTooltipText(1, item.GetText(1));
        switch (node)
        {
            case JsonObject obj when obj.Count > 0:
                Defer(item, i => { foreach (var (n, child) in obj) Add(i, n, child); });
                break;
            case JsonArray arr when arr.Count > 0 && !IsInline(arr):
                Defer(item, i => AddItems(i, arr, 0, arr.Count));
                break;
            case JsonValue value when value.TryGetValue<string>(out var text) && RecordId.TryParse(text, out id):
                // A reference is a link: blue, and a double-click goes to the
                // record. One that nothing answers for yet is dimmed.
                item.SetMetadata(1, text);
                item.SetCustomColor(1, _exists(id) ? LinkColor : MissingLinkColor);
                item.SetTooltipText(1, _exists(id) ? "Double-click to open." : "No plugin has this yet. Double-click to see what names it.");
                break;
        }
        return item;
    }

    private void AddItems(TreeItem parent, JsonArray array, int start, int count)
    {
        // More than a screenful: pages of PageSize, each with the same rule
        // recursively. An array of 500 is two lines, not 500.
        if (count > PageSize)
        {
            var page = PageSize;
            while (count > page * PageSize) page *= PageSize;
            for (var i = start; i < start + count; i += page)
            {
                var n = Math.Min(page, start + count - i);
                // A copy of the loop variable, because a for loop shares one variable across its
                // iterations and the closure would otherwise see its final value.
                var first = i;
                var group = CreateItem(parent);
                group.SetText(0, $"[{first}…{first + n - 1}]");
                Defer(group, item => AddItems(item, array, first, n));
            }
            return;
        }
        for (var i = start; i < start + count; i++) Add(parent, $"[{i}]", array[i]);
    }

    // Expanding fills the children in: the placeholder is the only child
    // until then, and is removed when the item is first opened.
    private void Defer(TreeItem item, Action<TreeItem> fill)
    {
        // An empty placeholder child makes the tree draw an expand arrow.
        CreateItem(item);
        _pending[item] = fill;
        item.Collapsed = true;
    }

    private void OnItemCollapsed(TreeItem item)
    {
        // ItemCollapsed fires on opening as well as closing. Only the first opening of a deferred
        // item fills it, since Remove also drops the entry.
        if (item.Collapsed || !_pending.Remove(item, out var fill)) return;
        item.GetFirstChild()?.Free();
        fill(item);
    }

    // Up to four numbers read better on one line than as bracketed rows.
    private static bool IsInline(JsonArray a) => a.Count <= 4 && a.All(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number);

    private static string Value(JsonNode? node) => node switch
    {
        JsonArray a when IsInline(a) => "[" + string.Join(", ", a.Select((JsonNode? n) => n!.ToJsonString())) + "]",
        JsonArray a => string.Create(CultureInfo.InvariantCulture, $"{a.Count:N0} items"),
        JsonObject { Count: > 0 } obj when obj["type"] is JsonValue t && obj["index"] is JsonValue i => $"{t} {i}",
        JsonObject obj => obj.Count == 1 ? "1 field" : $"{obj.Count} fields",
        JsonValue v when v.TryGetValue<string>(out var text) => text,
        _ => node?.ToJsonString() ?? "null",
    };
}
