/*
 * Wraps Editor prompts for picking several objects or a single entity behind a shared "选择…"
 * message, and builds entity-type filters from DXF names.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace CadQuantityTakeoffToolbox.PluginKit;

public static class CadPrompt
{
    public static PromptSelectionResult Select(
        Editor? ed,
        string what,
        SelectionFilter? filter = null)
    {
        if (ed == null)
        {
            throw new ArgumentNullException(nameof(ed));
        }

        // Duplicate picks of the same object are refused, so each id appears only once in the
        // selection.
        var options = new PromptSelectionOptions
        {
            MessageForAdding = "\n选择" + what + ": ",
            AllowDuplicates = false
        };

        return filter == null
            ? ed.GetSelection(options)
            : ed.GetSelection(options, filter);
    }

    public static ObjectId[]? SelectIds(
        Editor? ed,
        string what,
        SelectionFilter? filter = null)
    {
        var result = Select(ed, what, filter);
        // Cancel, error and an empty set all come back as null, never as an empty array, so a
        // single null check covers every case where nothing was picked.
        if (result.Status != PromptStatus.OK || result.Value == null)
        {
            return null;
        }

        var ids = result.Value.GetObjectIds();
        return ids.Length == 0 ? null : ids;
    }

    public static PromptEntityResult? Pick(Editor? ed, string what, params Type[] allowed)
    {
        if (ed == null)
        {
            throw new ArgumentNullException(nameof(ed));
        }

        var options = new PromptEntityOptions("\n选择" + what + ": ");
        if (allowed is { Length: > 0 })
        {
            options.SetRejectMessage("\n" + what + "的类型不对，请重新选择");
            foreach (var item in allowed.Where(item => item != null))
            {
                // false turns off exact matching, so subclasses of each allowed type are accepted
                // too; null entries in allowed are skipped.
                options.AddAllowedClass(item, false);
            }
        }

        return ed.GetEntity(options);
    }

    public static SelectionFilter FilterOf(string dxfTypeList)
    {
        // DxfCode.Start filters on entity type and accepts a comma list such as "LINE,LWPOLYLINE".
        return new SelectionFilter(new[]
        {
            new TypedValue((int)DxfCode.Start, dxfTypeList)
        });
    }

    public static SelectionFilter? FilterOf(IEnumerable<string>? dxfTypeNames)
    {
        // Example: [" 3DSOLID ", "", "REGION"] becomes "3DSOLID,REGION". When no names survive,
        // the result is null and Select prompts without a filter.
        var types = (dxfTypeNames ?? Array.Empty<string>())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToList();
        return types.Count == 0
            ? null
            : FilterOf(string.Join(",", types));
    }
}
