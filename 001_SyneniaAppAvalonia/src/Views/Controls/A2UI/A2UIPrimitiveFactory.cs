/*
 * Turns A2UI component descriptions into Avalonia controls. Create switches on the component's
 * type string and hands the component and the renderer to one builder per type; an unmatched type
 * gets a grey placeholder. Builders read settings through the renderer's GetProp, ResolveBinding
 * and GetBindingPath, and render nested children through RenderChildren or, for Dashboard, by
 * calling Create again on each child id. Input controls write user changes back through
 * UpdateDataModel, and buttons and table rows pass actions to the renderer's dispatch methods.
 * Table, Chart and DataSummary share one path that turns a bound "rows" or "data" value into JSON
 * objects before formatting, plotting or aggregating them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Newtonsoft.Json.Linq;
using Synenia.App.Core.Models.A2UI;

namespace Synenia.App.Avalonia.Views.Controls.A2UI;

/// <summary>
/// Factory that creates Avalonia controls for each A2UI primitive type.
/// </summary>
public static class A2UIPrimitiveFactory
{
    /// <summary>
    /// Serilog logger tagged with this class as its source context. It records a debug entry when
    /// row normalization fails and warnings when row-action substitution, chart rendering or image
    /// decoding fail, so those failures show a placeholder or fallback instead of throwing.
    /// </summary>
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext(typeof(A2UIPrimitiveFactory));

    /// <summary>
    /// Configuration values may arrive as native primitives (<see cref="bool"/>) rather than
    /// the JSON-literal strings the static layout seed uses (<c>"true"</c>/<c>"false"</c>).
    /// Treat anything that is truthy as enabled.
    /// </summary>
    private static bool IsTruthy(object? value)
        => value is bool b ? b : value is string s && s.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Creates an Avalonia control for the given A2UI component.</summary>
    public static Control Create(A2UIComponent component, A2UIRendererControl renderer)
    {
        // Matching is ordinal and case-sensitive, so "text" or "TEXT" goes to CreateUnknown and
        // renders a placeholder rather than throwing. CreateDashboard calls back into this method
        // for its children, so any type added here also becomes usable inside a dashboard.
        return component.Type switch
        {
            "Text" => CreateText(component, renderer),
            "Image" => CreateImage(component, renderer),
            "Icon" => CreateIcon(component, renderer),
            "Video" => CreateVideo(component, renderer),
            "Audio" => CreateAudio(component, renderer),
            "Row" => CreateRow(component, renderer),
            "Column" => CreateColumn(component, renderer),
            "List" => CreateList(component, renderer),
            "Card" => CreateCard(component, renderer),
            "Button" => CreateButton(component, renderer),
            "TextField" => CreateTextField(component, renderer),
            "CheckBox" => CreateCheckBox(component, renderer),
            "DatePicker" => CreateDatePicker(component, renderer),
            "Select" => CreateSelect(component, renderer),
            "Slider" => CreateSlider(component, renderer),
            "Tabs" => CreateTabs(component, renderer),
            "Divider" => CreateDivider(component, renderer),
            "Table" => CreateTable(component, renderer),
            "Chart" => CreateChart(component, renderer),
            "DataSummary" => CreateDataSummary(component, renderer),
            "Dashboard" => CreateDashboard(component, renderer),
            _ => CreateUnknown(component)
        };
    }

    /// <summary>
    /// Resolves a "rows" data source. Accepts the common case where the value is a JArray of
    /// objects (SQL driver output), or any other value that converts into a JArray.
    /// Anything else yields an empty list.
    /// </summary>
    private static List<Newtonsoft.Json.Linq.JObject> ResolveRowsProp(string propName, A2UIComponent component, A2UIRendererControl renderer)
    {
        // The raw value is whatever the renderer resolves for the given prop name. Null, meaning
        // the prop is absent or unresolved, gives an empty list, and callers read that as "try the
        // alias" or "no data".
        var raw = renderer.ResolveBinding(propName, component);
        if (raw == null)
        {
            return new List<Newtonsoft.Json.Linq.JObject>();
        }
        // A JArray is used directly. Only array-of-array rows are rebuilt, in NormalizeRows.
        if (raw is Newtonsoft.Json.Linq.JArray arr)
        {
            return NormalizeRows(arr);
        }
        try
        {
            // Other values, such as a CLR list of dictionaries, go through Json.NET serialization.
            // A value that serializes to an object or a scalar, for example a plain string, is not
            // an array and falls through to the empty result below. Serialization exceptions are
            // only logged at debug level.
            var asToken = Newtonsoft.Json.Linq.JToken.FromObject(raw);
            if (asToken is Newtonsoft.Json.Linq.JArray a)
            {
                return NormalizeRows(a);
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "A2UI Table: could not normalize rows for prop '{Prop}'", propName);
        }
        return new List<Newtonsoft.Json.Linq.JObject>();
    }

    /// <summary>Turns each row into a JObject, supporting both object-rows (columns by name)
    /// and array-of-arrays rows (columns by positional index `c0`, `c1`, ...).</summary>
    private static List<Newtonsoft.Json.Linq.JObject> NormalizeRows(Newtonsoft.Json.Linq.JArray arr)
    {
        // Capacity is the input count, but rows that are neither objects nor arrays (numbers,
        // strings, nulls) are dropped, so the result can be shorter than the input. Example:
        // [{"a":1}, [5,"x"], 7] yields two rows, {"a":1} and {"c0":5,"c1":"x"}.
        var result = new List<Newtonsoft.Json.Linq.JObject>(arr.Count);
        foreach (var row in arr)
        {
            if (row is Newtonsoft.Json.Linq.JObject obj)
            {
                // Object rows are added as the same JObject instance, not a copy.
                result.Add(obj);
            }
            else if (row is Newtonsoft.Json.Linq.JArray tup)
            {
                var o = new Newtonsoft.Json.Linq.JObject();
                for (int i = 0; i < tup.Count; i++)
                {
                    // Positional keys start at c0. These are the names ResolveColumns infers from
                    // the first row, so a table over array rows gets headers c0, c1, ... unless
                    // columns are given.
                    o["c" + i] = tup[i];
                }
                result.Add(o);
            }
        }
        return result;
    }

    /// <summary>
    /// Resolves the "columns" definition. The LLM can hand-author it as a list of `{key, label}`
    /// objects, or skip it and rely on column inference from the first row, which
    /// we do by reflecting over the row's JProperty set.
    /// </summary>
    private static List<(string Key, string Label, string? Format)> ResolveColumns(
        A2UIComponent component,
        A2UIRendererControl renderer,
        List<Newtonsoft.Json.Linq.JObject> rows)
    {
        // Each tuple holds the row property to read, the header text and an optional format hint
        // that is passed later to FormatCell.
        var columns = new List<(string Key, string Label, string? Format)>();
        // Because of the as-cast, a columns value that resolves to anything but a JArray (a
        // string, an object, null) is treated as absent, and columns are inferred instead.
        var rawCols = renderer.ResolveBinding("columns", component) as Newtonsoft.Json.Linq.JArray;
        if (rawCols != null)
        {
            foreach (var c in rawCols)
            {
                if (c is Newtonsoft.Json.Linq.JObject co)
                {
                    // Object entries take their key from "key", else from "name"; entries with
                    // neither are skipped. The label defaults to the key, so {"key":"total"} gets
                    // the header "total".
                    var key = co["key"]?.ToString() ?? co["name"]?.ToString();
                    if (string.IsNullOrEmpty(key)) continue;
                    var label = co["label"]?.ToString() ?? key;
                    var format = co["format"]?.ToString();
                    columns.Add((key, label, format));
                }
                else
                {
                    // Non-object entries, such as a plain "id" string, use their text as both key
                    // and label and have no format.
                    var key = c.ToString();
                    if (!string.IsNullOrEmpty(key)) columns.Add((key, key, null));
                }
            }
            // If the explicit list produced no usable entry, inference still runs rather than
            // returning an empty list.
            if (columns.Count > 0) return columns;
        }
        // Inference fallback: use the property names of the first row.
        if (rows.Count > 0)
        {
            // Inference looks only at the first row. Properties that appear only in later rows get
            // no column, although their values are still put into the flattened row dictionaries.
            var first = rows[0];
            foreach (var prop in first.Properties())
            {
                columns.Add((prop.Name, prop.Name, null));
            }
        }
        return columns;
    }

    /// <summary>Stringify a JSON token for a table cell according to the column's format hint.
    /// Nulls render as empty rather than "null".</summary>
    private static string FormatCell(Newtonsoft.Json.Linq.JToken? token, string? format)
    {
        // A missing property (null token) and a JSON null both become an empty cell.
        if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null) return "";
        try
        {
            // Each numeric format applies only to Integer and Float tokens, so a numeric string
            // like "12.5" is printed as it is. An unknown or null format prints the token's
            // ToString.
            switch (format)
            {
                case "int":
                case "integer":
                    // Math.Round uses banker's rounding by default: 2.6 gives "3", 2.5 gives "2"
                    // and 3.5 gives "4".
                    return token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || token.Type == Newtonsoft.Json.Linq.JTokenType.Float
                        ? ((long)Math.Round(token.Value<double>())).ToString()
                        : token.ToString();
                case "decimal":
                case "number":
                    // The pattern 0.## keeps up to two decimals and drops trailing zeros: 3.14159
                    // gives "3.14" and 2.0 gives "2".
                    return token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || token.Type == Newtonsoft.Json.Linq.JTokenType.Float
                        ? token.Value<double>().ToString("0.##")
                        : token.ToString();
                case "money":
                case "currency":
                    // N2 adds group separators and two decimals using the current culture. Under
                    // an English culture, 42580 gives "42,580.00".
                    return token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || token.Type == Newtonsoft.Json.Linq.JTokenType.Float
                        ? token.Value<double>().ToString("N2")
                        : token.ToString();
                case "percent":
                    // The value is read as a fraction: 0.125 gives "12.5 %" and 1 gives "100 %".
                    return token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || token.Type == Newtonsoft.Json.Linq.JTokenType.Float
                        ? (token.Value<double>() * 100).ToString("0.#") + " %"
                        : token.ToString();
                case "date":
                    // Only tokens Json.NET already typed as Date are reformatted. A date that
                    // stayed a string token is printed unchanged.
                    return token.Type == Newtonsoft.Json.Linq.JTokenType.Date
                        ? token.Value<DateTime>().ToString("yyyy-MM-dd")
                        : token.ToString();
                case "datetime":
                    return token.Type == Newtonsoft.Json.Linq.JTokenType.Date
                        ? token.Value<DateTime>().ToString("yyyy-MM-dd HH:mm")
                        : token.ToString();
                default:
                    return token.ToString();
            }
        }
        catch
        {
            // Any exception during conversion falls back to the token's raw text, so one bad cell
            // never aborts the table.
            return token.ToString();
        }
    }

    /// <summary>
    /// Reads a number from a JSON token. Integer and Float tokens convert directly, and String
    /// tokens parse with the invariant culture. Every other token type, including Boolean and Date,
    /// yields null so that callers can skip the value.
    /// </summary>
    private static double? ToDouble(Newtonsoft.Json.Linq.JToken? token)
    {
        if (token == null) return null;
        if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || token.Type == Newtonsoft.Json.Linq.JTokenType.Float)
        {
            try { return token.Value<double>(); } catch { return null; }
        }
        // NumberStyles.Any accepts surrounding whitespace, a sign, thousands separators and
        // exponents, so "3.5" and "1,234.5" both parse. "abc" returns null instead of throwing.
        if (token.Type == Newtonsoft.Json.Linq.JTokenType.String &&
            double.TryParse(token.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
        {
            return d;
        }
        return null;
    }

    // ── Data Primitives ──

    private static Control CreateTable(A2UIComponent component, A2UIRendererControl renderer)
    {
        // The "data" alias is tried only when "rows" yields nothing, so a non-empty "rows" value
        // takes precedence.
        var rows = ResolveRowsProp("rows", component, renderer);
        if (rows.Count == 0)
        {
            // Also accept "data" as an alias, since the LLM might use "data" colloquially.
            rows = ResolveRowsProp("data", component, renderer);
        }
        // Columns are resolved after the rows because inference needs the first row.
        var columns = ResolveColumns(component, renderer, rows);
        var title = renderer.GetProp(component, "title", "");
        var pageSizeRaw = renderer.GetProp(component, "pageSize", "100");
        // The TryParse result can be ignored because a failed parse leaves 0, which the next line
        // turns into 100, as it does for any zero or negative page size.
        int.TryParse(pageSizeRaw.ToString(), out var pageSize);
        if (pageSize <= 0) pageSize = 100;
        var maxHeightRaw = renderer.GetProp(component, "maxHeight", "360");
        // This parse uses the current culture. A failed parse leaves 0, and the grid setup below
        // replaces any non-positive height with 360.
        double.TryParse(maxHeightRaw.ToString(), out var maxHeight);

        var stack = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Spacing = 4
        };
        if (!string.IsNullOrEmpty(title))
        {
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            });
        }

        // Columns are empty only when no explicit column was usable and there are no rows, or the
        // first row has no properties. In that case the grid is skipped and a muted note is shown
        // instead.
        if (columns.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "[Tabelle: keine Daten]",
                FontStyle = FontStyle.Italic,
                Foreground = FindBrush("TextMuted", Brushes.Gray)
            });
            return stack;
        }

        var grid = new global::Avalonia.Controls.DataGrid
        {
            // Columns are added by hand from the resolved list rather than generated from the
            // items. Cells are read-only, while sorting and resizing stay enabled.
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = global::Avalonia.Controls.DataGridHeadersVisibility.Column,
            GridLinesVisibility = global::Avalonia.Controls.DataGridGridLinesVisibility.Horizontal,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            MaxHeight = maxHeight > 0 ? maxHeight : 360,
            FontSize = 12
        };

        foreach (var (key, label, format) in columns)
        {
            var col = new global::Avalonia.Controls.DataGridTextColumn
            {
                // Each column binds through the indexer path "[key]" into the string dictionaries
                // built below. All columns share the width equally through a 1-star length.
                Header = label,
                Binding = new global::Avalonia.Data.Binding("[" + key + "]"),
                Width = new global::Avalonia.Controls.DataGridLength(1, global::Avalonia.Controls.DataGridLengthUnitType.Star)
            };
            grid.Columns.Add(col);
        }

        // Rows are flattened into string dictionaries, up to pageSize of them. Each property is
        // formatted with its column's hint, or with none when no column uses it. Example: 250 rows
        // with pageSize 100 give 100 dictionaries and a footer marked as truncated.
        var flats = new List<Dictionary<string, string>>(Math.Min(rows.Count, pageSize));
        var truncated = rows.Count > pageSize;
        var formatByKey = columns.ToDictionary(c => c.Key, c => c.Format);
        for (int i = 0; i < rows.Count && i < pageSize; i++)
        {
            var r = rows[i];
            var dict = new Dictionary<string, string>();
            foreach (var prop in r.Properties())
            {
                // TryGetValue leaves fmt null for keys without a column, which makes FormatCell
                // fall back to ToString.
                formatByKey.TryGetValue(prop.Name, out var fmt);
                dict[prop.Name] = FormatCell(r[prop.Name], fmt);
            }
            flats.Add(dict);
        }
        grid.ItemsSource = flats;

        // Row activation is wired only when an onRowClick action with a non-empty name exists. The
        // hand cursor signals that rows can be activated.
        if (component.Actions.TryGetValue("onRowClick", out var rowAction) && !string.IsNullOrEmpty(rowAction.Name))
        {
            grid.Cursor = new Cursor(StandardCursorType.Hand);
            // A double-tap reads the grid's current selection. When nothing is selected, the
            // handler returns without dispatching.
            grid.DoubleTapped += (_, _) =>
            {
                if (grid.SelectedItem is not Dictionary<string, string> selectedRow) return;
                // The context is rebuilt on every double-tap, so each dispatch carries the values
                // of the row selected at that moment.
                var ctx = ResolveRowActionContext(rowAction, selectedRow);
                renderer.DispatchActionDirect(rowAction.Name, component, ctx);
            };
        }

        stack.Children.Add(grid);

        // The footer compares shown and total row counts. flats.Count equals pageSize when the
        // data was cut off.
        var footer = new TextBlock
        {
            FontSize = 11,
            Foreground = FindBrush("TextMuted", Brushes.Gray),
            Text = truncated
                ? $"{flats.Count} von {rows.Count} Zeilen (bei {pageSize} abgeschnitten)"
                : $"{flats.Count} Zeile(n)"
        };
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// Substitutes <c>{{row.&lt;col&gt;}}</c> placeholders in the action's context with the
    /// double-clicked row's column values, returning a fresh context dictionary. Done as
    /// a JSON-text round trip to keep arbitrary nesting working without hand-walking trees.
    /// When there is nothing to substitute, the literal context values are returned unchanged.
    /// </summary>
    private static Dictionary<string, object?> ResolveRowActionContext(A2UIAction action, Dictionary<string, string> row)
    {
        // Starts from the literal value of every context entry. The result is a new dictionary, so
        // the action's own context is not modified.
        var resolved = new Dictionary<string, object?>();
        foreach (var kv in action.Context)
        {
            resolved[kv.Key] = kv.Value.Literal;
        }
        // With no context entries or an empty row there is nothing to substitute, so the literals
        // are returned without serializing.
        if (resolved.Count == 0 || row.Count == 0) return resolved;

        // Search/replace pass over the serialized context. `{{row.<key>}}` -> the raw
        // value, JSON-escaped so it stays valid inside the surrounding string.
        var ctxJson = System.Text.Json.JsonSerializer.Serialize(resolved);
        bool replaced = false;
        foreach (var (key, value) in row)
        {
            // Placeholder matching is exact and ordinal: {{row.id}} matches the key "id", but
            // {{row.Id}} and {{ row.id }} do not.
            var placeholder = "{{row." + key + "}}";
            if (!ctxJson.Contains(placeholder, StringComparison.Ordinal)) continue;
            // Encoding escapes quotes, backslashes and control characters, so a value like a"b
            // becomes a\"b and stays valid inside the JSON string that held the placeholder.
            // Example: the context {"target":"{{row.id}}"} with row id "42" becomes
            // {"target":"42"}.
            var encoded = System.Text.Json.JsonEncodedText.Encode(value ?? "").ToString();
            ctxJson = ctxJson.Replace(placeholder, encoded);
            replaced = true;
        }
        // When no placeholder matched, deserialization is skipped and the original literal objects
        // are returned rather than their re-parsed JSON equivalents.
        if (!replaced) return resolved;
        try
        {
            // After the round trip, values deserialized into object are System.Text.Json
            // JsonElement instances rather than the original CLR types. A null result falls back
            // to the unresolved literals.
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(ctxJson) ?? resolved;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "A2UI Table: row-action substitution produced invalid JSON, falling back to unresolved context");
            return resolved;
        }
    }

    /// <summary>
    /// Builds a titled panel holding a plot created entirely through reflection. Text placeholders
    /// are shown when there is no data, when the plot type can't be found or when rendering throws.
    /// </summary>
    private static Control CreateChart(A2UIComponent component, A2UIRendererControl renderer)
    {
        // Uses ScottPlot, loaded and driven via reflection. Inference fallback: if no yField
        // is given, the value of the first property of each row is used as y.
        var kind = renderer.GetProp(component, "kind", "line").ToLowerInvariant();
        // The title appears as a TextBlock above the plot and, when the plot exposes
        // Title(string), inside the plot as well.
        var title = renderer.GetProp(component, "title", "");
        var xField = renderer.GetProp(component, "xField", "");
        var yField = renderer.GetProp(component, "yField", "");
        var heightRaw = renderer.GetProp(component, "height", "260");
        // Height falls back to 260 when it is unparseable or not positive.
        double.TryParse(heightRaw.ToString(), out var height);
        if (height <= 0) height = 260;

        // Uses the same rows-then-data alias resolution as the table.
        var rows = ResolveRowsProp("rows", component, renderer);
        if (rows.Count == 0)
        {
            rows = ResolveRowsProp("data", component, renderer);
        }

        var stack = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4),
            Spacing = 4
        };
        if (!string.IsNullOrEmpty(title))
        {
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            });
        }

        // Empty data shows a note and skips all reflection.
        if (rows.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "[Chart: keine Daten]",
                FontStyle = FontStyle.Italic,
                Foreground = FindBrush("TextMuted", Brushes.Gray)
            });
            return stack;
        }

        try
        {
            // ScottPlot.Avalonia.AvaPlot -> typed via the Control alias, but we drive it
            // dynamically because the package is referenced as a runtime concern.
            var avaPlotType = Type.GetType("ScottPlot.Avalonia.AvaPlot, ScottPlot.Avalonia");
            // Type.GetType with an assembly-qualified name returns null instead of throwing when
            // the assembly can't be loaded or the type is absent. That case shows the generic
            // unknown-type placeholder under the title.
            if (avaPlotType == null)
            {
                // Fallback path: ScottPlot not loaded -> show a placeholder instead of crashing.
                stack.Children.Add(CreateUnknown(component));
                return stack;
            }

            // Activator needs a public parameterless constructor, and the cast assumes the type
            // derives from Control. Any failure here lands in the outer catch.
            var chart = (Control)Activator.CreateInstance(avaPlotType)!;
            chart.Height = height;
            chart.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;

            var plotProp = avaPlotType.GetProperty("Plot");
            var plot = plotProp?.GetValue(chart);
            // Without a readable Plot property, the empty chart control is still shown.
            if (plot == null)
            {
                stack.Children.Add(chart);
                return stack;
            }

            // Y values come from yField. When yField is blank, each row's first property is used
            // instead: row.First is that JProperty and its only child is the value. Rows whose y
            // value is missing or non-numeric are skipped, so the series can be shorter than the
            // row list.
            var ys = new List<double>(rows.Count);
            var labels = new List<string>(rows.Count);
            foreach (var row in rows)
            {
                var yToken = !string.IsNullOrEmpty(yField) ? row[yField] : row.First?.Children().FirstOrDefault();
                var yVal = ToDouble(yToken);
                if (yVal.HasValue)
                {
                    ys.Add(yVal.Value);
                }
                var xVal = !string.IsNullOrEmpty(xField) ? row[xField]?.ToString() ?? "" : "";
                labels.Add(xVal);
            }

            // Plot.Add is read as a property whose value exposes the adder methods. Each method is
            // looked up by exact name and parameter types, and a missing overload turns the call
            // into a no-op through the null-conditional invoke.
            var addMethod = plot!.GetType().GetProperty("Add")?.GetValue(plot);
            // Nothing is plotted when no row produced a numeric y value.
            if (addMethod != null && ys.Count > 0)
            {
                var plottableType = addMethod.GetType();
                switch (kind)
                {
                    case "bar":
                    {
                        var m = plottableType.GetMethod("Bars", new[] { typeof(double[]) });
                        m?.Invoke(addMethod, new object[] { ys.ToArray() });
                        break;
                    }
                    case "scatter":
                    {
                        // Scatter x values are the sample indices: ys [5, 7, 2] plot at x 0, 1, 2.
                        var xsArr = Enumerable.Range(0, ys.Count).Select(i => (double)i).ToArray();
                        var scatterMethod = plottableType.GetMethod("Scatter",
                            new[] { typeof(double[]), typeof(double[]) });
                        scatterMethod?.Invoke(addMethod, new object[] { xsArr, ys.ToArray() });
                        break;
                    }
                    case "pie":
                    {
                        var pie = plottableType.GetMethod("Pie", new[] { typeof(double[]) });
                        pie?.Invoke(addMethod, new object[] { ys.ToArray() });
                        break;
                    }
                    default:
                    {
                        // "line" and any unrecognized kind use the same index-based Scatter call
                        // as "scatter".
                        var xsArr = Enumerable.Range(0, ys.Count).Select(i => (double)i).ToArray();
                        var line = plottableType.GetMethod("Scatter",
                            new[] { typeof(double[]), typeof(double[]) });
                        line?.Invoke(addMethod, new object[] { xsArr, ys.ToArray() });
                        break;
                    }
                }
            }
            // Title failures are caught on their own, so a plot that already has data is still
            // shown.
            try
            {
                if (!string.IsNullOrEmpty(title))
                {
                    var titleMethod = plot.GetType().GetMethod("Title", new[] { typeof(string) });
                    titleMethod?.Invoke(plot, new object?[] { title });
                }
            }
            catch
            {
                // The title is a best-effort cosmetic; failure here is not worth
                // aborting the whole chart render.
            }

            // Explicitly kick a Refresh so the user sees the chart immediately.
            try
            {
                // Refresh is invoked by name with no arguments. A failure here is ignored as well.
                avaPlotType.GetMethod("Refresh")?.Invoke(chart, null);
            }
            catch {}

            stack.Children.Add(chart);
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside invoked methods reach this catch wrapped in a
            // TargetInvocationException, and that exception's message is what gets displayed.
            Logger.Warning(ex, "A2UI Chart: render failed");
            stack.Children.Add(new TextBlock
            {
                Text = "[Chart-Fehler: " + ex.Message + "]",
                Foreground = global::Avalonia.Media.Brushes.Red,
                FontSize = 11
            });
        }

        return stack;
    }

    /// <summary>
    /// Renders a single aggregated metric card - "123 documents", "$42,580 revenue". Aggregates
    /// client-side over the data provided so apps don't need a SQL round trip just for counters.
    /// </summary>
    private static Control CreateDataSummary(A2UIComponent component, A2UIRendererControl renderer)
    {
        // Uses the same rows-then-data alias resolution as the table and the chart.
        var rows = ResolveRowsProp("rows", component, renderer);
        if (rows.Count == 0)
        {
            rows = ResolveRowsProp("data", component, renderer);
        }
        var field = renderer.GetProp(component, "field", "");
        var op = renderer.GetProp(component, "op", "count").ToLowerInvariant();
        var label = renderer.GetProp(component, "label", "");
        var fmt = renderer.GetProp(component, "format", "number");

        double agg = 0;
        // count uses the number of rows and ignores field, so it works without one. Any other op
        // with an empty field leaves the result at 0.
        if (op == "count")
        {
            agg = rows.Count;
        }
        else if (!string.IsNullOrEmpty(field))
        {
            var vals = rows.Select(r => ToDouble(r[field])).Where(d => d.HasValue).Select(d => d!.Value).ToList();
            // An empty value list gives 0 for every op: Sum of nothing is 0, and the other ops are
            // guarded. Any op other than the named ones falls back to a sum.
            agg = op switch
            {
                "sum" => vals.Sum(),
                "avg" or "average" => vals.Count == 0 ? 0 : vals.Average(),
                "min" => vals.Count == 0 ? 0 : vals.Min(),
                "max" => vals.Count == 0 ? 0 : vals.Max(),
                _ => vals.Sum()
            };
        }

        // Without a label, count shows a fixed caption, and other ops show the op and the field
        // joined by a space, for example "sum revenue".
        var resolvedLabel = string.IsNullOrEmpty(label)
            ? (op == "count" ? "Anzahl" : op + " " + field)
            : label;
        // These formats mirror FormatCell but always apply, since agg is a number. Under an
        // English culture, 1234.6 with "int" gives "1,235", 0.5 with "percent" gives "50 %", and
        // the default 0.## gives "1234.6".
        var display = fmt switch
        {
            "int" or "integer" => Math.Round(agg).ToString("N0"),
            "money" or "currency" => agg.ToString("N2"),
            "percent" => (agg * 100).ToString("0.#") + " %",
            _ => agg.ToString("0.##")
        };

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 4, 0, 4),
            Background = FindBrush("CardBackground", Brushes.White),
            BorderBrush = FindBrush("BorderBrush", Brushes.LightGray),
            BorderThickness = new Thickness(1)
        };
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock
        {
            Text = resolvedLabel,
            FontSize = 11,
            Foreground = FindBrush("TextMuted", Brushes.Gray),
            FontWeight = FontWeight.Medium
        });
        panel.Children.Add(new TextBlock
        {
            Text = display,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold
        });
        card.Child = panel;
        return card;
    }

    // ── Layout Primitives ──

    private static Control CreateText(A2UIComponent component, A2UIRendererControl renderer)
    {
        // Every variant starts from wrapping text with a 2-pixel vertical margin. h1 to h3 replace
        // that margin with larger ones.
        var text = renderer.GetProp(component, "text", "");
        var variant = renderer.GetProp(component, "variant", "body");

        var block = new TextBlock
        {
            Text = text,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        };

        // Matching is case-sensitive. "body" and any unknown variant get 13-pixel text.
        switch (variant)
        {
            case "h1":
                block.FontSize = 24;
                block.FontWeight = FontWeight.Bold;
                block.Margin = new Thickness(0, 8, 0, 4);
                break;
            case "h2":
                block.FontSize = 20;
                block.FontWeight = FontWeight.SemiBold;
                block.Margin = new Thickness(0, 6, 0, 4);
                break;
            case "h3":
                block.FontSize = 17;
                block.FontWeight = FontWeight.SemiBold;
                block.Margin = new Thickness(0, 4, 0, 2);
                break;
            case "h4":
                block.FontSize = 15;
                block.FontWeight = FontWeight.Medium;
                break;
            case "h5":
                block.FontSize = 13;
                block.FontWeight = FontWeight.Medium;
                break;
            case "caption":
                block.FontSize = 11;
                // Captions are the only variant that changes color; they use the muted theme
                // brush.
                block.Foreground = FindBrush("TextMuted", Brushes.Gray);
                break;
            default:
                block.FontSize = 13;
                break;
        }

        return block;
    }

    private static Control CreateImage(A2UIComponent component, A2UIRendererControl renderer)
    {
        var src = renderer.GetProp(component, "src", "");
        var alt = renderer.GetProp(component, "alt", "Bild");

        // Inline `data:image/...;base64,...` URIs are decoded into an Avalonia Bitmap so
        // embedded images actually display. Network URIs and missing sources fall through
        // to a textual placeholder to keep the message renderable.
        if (!string.IsNullOrEmpty(src) &&
            src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            // The payload starts after the first comma. A comma at index 0 or at the very end
            // means there is no usable header or no data, so the placeholder is shown.
            var commaIdx = src.IndexOf(',');
            if (commaIdx > 0 && commaIdx < src.Length - 1)
            {
                try
                {
                    var dataPart = src[(commaIdx + 1)..];
                    // FromBase64String throws on invalid base64, and the Bitmap constructor throws
                    // on bytes it can't decode. Both are caught and logged below.
                    var bytes = Convert.FromBase64String(dataPart);
                    // The stream is disposed when the try block ends, after the Bitmap constructor
                    // has read from it.
                    using var ms = new MemoryStream(bytes);
                    var bitmap = new global::Avalonia.Media.Imaging.Bitmap(ms);
                    return new global::Avalonia.Controls.Image
                    {
                        Source = bitmap,
                        Stretch = Stretch.Uniform,
                        MaxWidth = 720,
                        Margin = new Thickness(0, 4, 0, 4)
                    };
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "A2UI Image: failed to decode base64 data URI");
                }
            }
        }

        // Non-data URIs, an empty src and every decode failure reach this placeholder, which shows
        // the alt text.
        return new TextBlock
        {
            Text = "[Bild: " + alt + "]",
            FontStyle = FontStyle.Italic,
            Foreground = FindBrush("TextMuted", Brushes.Gray),
            Margin = new Thickness(0, 4, 0, 4)
        };
    }

    private static Control CreateIcon(A2UIComponent component, A2UIRendererControl renderer)
    {
        // Unknown names map to the Star icon, which is also the default name, so the icon never
        // renders empty.
        var iconName = renderer.GetProp(component, "name", "Star");
        var iconKind = MapLucideToMaterial(iconName);

        return new MaterialIcon
        {
            Kind = iconKind,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2)
        };
    }

    /// <summary>
    /// No video is played. The control is a muted text line showing the src value.
    /// </summary>
    private static Control CreateVideo(A2UIComponent component, A2UIRendererControl renderer)
    {
        var src = renderer.GetProp(component, "src", "");
        return new TextBlock
        {
            Text = "[Video: " + src + "]",
            FontStyle = FontStyle.Italic,
            Foreground = Brushes.Gray,
            Margin = new Thickness(4)
        };
    }

    /// <summary>
    /// Audio also renders only a muted text line, showing the title prop or "Audio".
    /// </summary>
    private static Control CreateAudio(A2UIComponent component, A2UIRendererControl renderer)
    {
        var title = renderer.GetProp(component, "title", "Audio");
        return new TextBlock
        {
            Text = "[Audio: " + title + "]",
            FontStyle = FontStyle.Italic,
            Foreground = Brushes.Gray,
            Margin = new Thickness(4)
        };
    }

    private static Control CreateRow(A2UIComponent component, A2UIRendererControl renderer)
    {
        var gapStr = renderer.GetProp(component, "gap", "8");
        // TryParse uses the current culture and leaves gap at 0 when the text doesn't parse, so
        // "8px" gives no gap.
        double.TryParse(gapStr, out var gap);

        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };

        // Children come already rendered from the renderer. The gap becomes a left margin on every
        // child after the first, replacing any margin the child's own builder set, such as Text's
        // vertical margin. Items that wrap onto a later line keep that left margin too.
        var children = renderer.RenderChildren(component);
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            if (i > 0)
            {
                child.SetValue(Layoutable.MarginProperty, new Thickness(gap, 0, 0, 0));
            }
            panel.Children.Add(child);
        }

        return panel;
    }

    private static Control CreateColumn(A2UIComponent component, A2UIRendererControl renderer)
    {
        var gapStr = renderer.GetProp(component, "gap", "8");
        double.TryParse(gapStr, out var gap);

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical
        };

        var children = renderer.RenderChildren(component);
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            if (i > 0)
            {
                // Same gap scheme as Row, applied vertically: the top margin replaces the margin
                // of each child after the first.
                child.SetValue(Layoutable.MarginProperty, new Thickness(0, gap, 0, 0));
            }
            stack.Children.Add(child);
        }

        return stack;
    }

    private static Control CreateList(A2UIComponent component, A2UIRendererControl renderer)
    {
        // Only the exact string "horizontal" lays items out side by side; every other value stacks
        // them vertically.
        var direction = renderer.GetProp(component, "direction", "vertical");
        // Config value may legitimately be a native bool rather than the string "true".
        var showDividers = renderer.GetProp<bool>(component, "dividers", false);

        var panel = new StackPanel
        {
            Orientation = direction == "horizontal" ? Orientation.Horizontal : Orientation.Vertical
        };

        var children = renderer.RenderChildren(component);
        for (int i = 0; i < children.Count; i++)
        {
            // Dividers go between items only, never before the first. Each divider is a
            // 1-pixel-high Border with a 4-pixel margin above and below.
            if (i > 0 && IsTruthy(showDividers))
            {
                // Insert a simple divider line between items.
                panel.Children.Add(new Border
                {
                    Height = 1,
                    Background = FindBrush("BorderBrush", Brushes.LightGray),
                    Margin = new Thickness(0, 4, 0, 4)
                });
            }
            panel.Children.Add(children[i]);
        }

        // The list is capped at 400 pixels and scrolls past that height.
        return new ScrollViewer
        {
            Content = panel,
            MaxHeight = 400
        };
    }

    private static Control CreateCard(A2UIComponent component, A2UIRendererControl renderer)
    {
        var paddingStr = renderer.GetProp(component, "padding", "16");
        // A "px" suffix is stripped before parsing, so "16px" and "16" both give 16. An
        // unparseable value gives zero padding.
        double.TryParse(paddingStr.Replace("px", ""), out var paddingVal);
        var elevationStr = renderer.GetProp(component, "elevation", "1");
        int.TryParse(elevationStr.ToString(), out var elevation);

        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(paddingVal),
            Margin = new Thickness(0, 4, 0, 4),
            Background = FindBrush("CardBackground", Brushes.White),
            BorderBrush = FindBrush("BorderBrush", Brushes.LightGray),
            BorderThickness = new Thickness(1)
        };

        if (elevation > 0)
        {
            // Elevation scales the shadow: 2 gives a 4-pixel downward offset and an 8-pixel blur.
            // Zero, negative or unparseable elevation gives no shadow. Alpha 38 of 255 is roughly
            // 15 percent black.
            border.BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetY = elevation * 2.0,
                Blur = elevation * 4.0,
                Color = Color.FromArgb(38, 0, 0, 0)
            });
        }

        // Children stack inside the padded border with no extra spacing between them.
        var content = new StackPanel();
        foreach (var child in renderer.RenderChildren(component))
        {
            content.Children.Add(child);
        }

        border.Child = content;
        return border;
    }

    // ── Input Primitives ──

    private static Control CreateButton(A2UIComponent component, A2UIRendererControl renderer)
    {
        var label = renderer.GetProp(component, "label", "Button");
        var variant = renderer.GetProp(component, "variant", "primary");
        var fullWidth = renderer.GetProp<bool>(component, "fullWidth", false);

        var button = new Button
        {
            Content = label,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 4, 0, 4),
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 13,
            FontWeight = FontWeight.Medium
        };

        // fullWidth may be sent as a JSON bool (not a quoted string), hence the native-bool check.
        if (IsTruthy(fullWidth))
            button.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Variants that match no case keep the theme's default button look.
        switch (variant)
        {
            case "primary":
                // Uses the AccentBlue theme brush, or a hard-coded blue when the theme lacks it,
                // with white text.
                button.Background = FindBrush("AccentBlue", new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)));
                button.Foreground = Brushes.White;
                break;
            case "secondary":
                button.Background = FindBrush("CardBackground", Brushes.White);
                button.BorderBrush = FindBrush("BorderBrush", Brushes.LightGray);
                button.BorderThickness = new Thickness(1);
                break;
            case "ghost":
                button.Background = Brushes.Transparent;
                button.BorderThickness = new Thickness(0);
                break;
            case "danger":
                button.Background = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                button.Foreground = Brushes.White;
                break;
        }

        // Only the "click" action is wired. Each click passes that action object to
        // DispatchAction.
        if (component.Actions.TryGetValue("click", out var clickAction))
        {
            button.Click += (s, e) => renderer.DispatchAction("click", component, clickAction);
        }

        return button;
    }

    private static Control CreateTextField(A2UIComponent component, A2UIRendererControl renderer)
    {
        var label = renderer.GetProp(component, "label", "");
        var placeholder = renderer.GetProp(component, "placeholder", "");
        var fieldType = renderer.GetProp(component, "type", "text");
        var rowsStr = renderer.GetProp(component, "rows", "1");
        // An unparseable rows value leaves 0, which keeps the single-line box unless type is
        // "multiline".
        int.TryParse(rowsStr.ToString(), out var rows);

        var stack = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4)
        };

        if (!string.IsNullOrEmpty(label))
        {
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        // The binding path decides whether edits are written back. The current value is read
        // separately through ResolveBinding, and null shows as empty text.
        var valueBinding = renderer.GetBindingPath("value", component);
        var valueStr = renderer.ResolveBinding("value", component)?.ToString() ?? "";

        // A multiline box is used for type "multiline" or for rows above 1. Its minimum height is
        // max(rows, 3) × 20, so rows 5 gives 100 and rows 1 with type multiline gives 60.
        if (fieldType == "multiline" || rows > 1)
        {
            var textBox = new TextBox
            {
                Text = valueStr,
                AcceptsReturn = true,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                MinHeight = Math.Max(rows, 3) * 20,
                Watermark = placeholder,
                Padding = new Thickness(8, 6, 8, 6),
                FontSize = 13
            };
            
            if (!string.IsNullOrEmpty(valueBinding))
            {
                // Text is set in the initializer before this handler is attached, so the initial
                // value is not written back. Every later text change, each keystroke included,
                // calls UpdateDataModel.
                textBox.PropertyChanged += (s, e) =>
                {
                    if (e.Property == TextBox.TextProperty)
                    {
                        renderer.UpdateDataModel(valueBinding, textBox.Text);
                    }
                };
            }
            
            stack.Children.Add(textBox);
        }
        else
        {
            var textBox = new TextBox
            {
                Text = valueStr,
                Watermark = placeholder,
                Padding = new Thickness(8, 6, 8, 6),
                FontSize = 13
            };

            // Only the single-line path checks for password, and the comparison ignores case.
            if (string.Equals(fieldType.ToString(), "password", StringComparison.OrdinalIgnoreCase))
            {
                textBox.PasswordChar = '•';
            }

            if (!string.IsNullOrEmpty(valueBinding))
            {
                textBox.PropertyChanged += (s, e) =>
                {
                    if (e.Property == TextBox.TextProperty)
                    {
                        renderer.UpdateDataModel(valueBinding, textBox.Text);
                    }
                };
            }

            stack.Children.Add(textBox);
        }

        return stack;
    }

    private static Control CreateCheckBox(A2UIComponent component, A2UIRendererControl renderer)
    {
        var label = renderer.GetProp(component, "label", "");
        // Config value may legitimately be a native bool rather than the string "false"/"true".
        var isCheckedRaw = renderer.GetProp<bool>(component, "checked", false);

        // IsChecked is set before the handler below is attached, so the initial state is not
        // written back to the model.
        var checkBox = new CheckBox
        {
            Content = label,
            IsChecked = IsTruthy(isCheckedRaw),
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 4)
        };

        var binding = renderer.GetBindingPath("checked", component);
        if (!string.IsNullOrEmpty(binding))
        {
            checkBox.PropertyChanged += (s, e) =>
            {
                if (e.Property == ToggleButton.IsCheckedProperty)
                {
                    // An indeterminate (null) check state is written as false.
                    renderer.UpdateDataModel(binding, checkBox.IsChecked ?? false);
                }
            };
        }

        return checkBox;
    }

    private static Control CreateDatePicker(A2UIComponent component, A2UIRendererControl renderer)
    {
        var label = renderer.GetProp(component, "label", "");

        var stack = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4)
        };

        if (!string.IsNullOrEmpty(label))
        {
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        // The picker starts with no date, and the bound value is not read back into it.
        var datePicker = new CalendarDatePicker
        {
            FontSize = 13
        };

        var binding = renderer.GetBindingPath("value", component);
        if (!string.IsNullOrEmpty(binding))
        {
            datePicker.PropertyChanged += (s, e) =>
            {
                if (e.Property == CalendarDatePicker.SelectedDateProperty)
                {
                    // Dates are written as yyyy-MM-dd strings, and clearing the picker writes
                    // null.
                    renderer.UpdateDataModel(binding, datePicker.SelectedDate?.ToString("yyyy-MM-dd"));
                }
            };
        }

        stack.Children.Add(datePicker);
        return stack;
    }

    private static Control CreateSelect(A2UIComponent component, A2UIRendererControl renderer)
    {
        var label = renderer.GetProp(component, "label", "");
        var placeholder = renderer.GetProp(component, "placeholder", "Select...");

        var stack = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4)
        };

        if (!string.IsNullOrEmpty(label))
        {
            stack.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        var comboBox = new ComboBox
        {
            FontSize = 13,
            Padding = new Thickness(8, 6, 8, 6),
            PlaceholderText = placeholder
        };

        // Parse options from the component
        if (component.Props.TryGetValue("options", out var optionsObj))
        {
            // Options are read from the raw Props entry, not through the renderer's binding
            // resolution, and only a JArray is accepted. Any other shape leaves the list empty.
            if (optionsObj is Newtonsoft.Json.Linq.JArray optionsJArray)
            {
                foreach (var optionToken in optionsJArray)
                {
                    if (optionToken is Newtonsoft.Json.Linq.JObject optionJObj)
                    {
                        // Object options display the label, else the value, else empty text, and
                        // the Tag always holds the value. So {"value":"de"} both shows and stores
                        // "de".
                        var optLabel = optionJObj["label"]?.ToString() ?? optionJObj["value"]?.ToString() ?? "";
                        comboBox.Items.Add(new ComboBoxItem { Content = optLabel, Tag = optionJObj["value"]?.ToString() });
                    }
                    else
                    {
                        // Scalar options use their text as both the displayed and the stored
                        // value.
                        comboBox.Items.Add(new ComboBoxItem { Content = optionToken.ToString(), Tag = optionToken.ToString() });
                    }
                }
            }
        }

        var binding = renderer.GetBindingPath("value", component);
        if (!string.IsNullOrEmpty(binding))
        {
            // Only selections of a ComboBoxItem are written, and the Tag string is stored, or null
            // when an option had no value. No item is preselected from the bound value.
            comboBox.SelectionChanged += (s, e) =>
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    renderer.UpdateDataModel(binding, selectedItem.Tag?.ToString());
                }
            };
        }

        stack.Children.Add(comboBox);
        return stack;
    }

    private static Control CreateSlider(A2UIComponent component, A2UIRendererControl renderer)
    {
        var label = renderer.GetProp(component, "label", "");
        var minStr = renderer.GetProp(component, "min", "0");
        var maxStr = renderer.GetProp(component, "max", "100");
        var stepStr = renderer.GetProp(component, "step", "1");

        // These parses use the current culture, and a failed parse leaves 0. A step that is not
        // positive becomes a tick frequency of 1 in the slider setup below.
        double.TryParse(minStr.ToString(), out var min);
        double.TryParse(maxStr.ToString(), out var max);
        double.TryParse(stepStr.ToString(), out var step);

        var stack = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 4)
        };

        // The label docks left by default. The value readout is docked and aligned to the right.
        var topLine = new DockPanel();
        if (!string.IsNullOrEmpty(label))
        {
            topLine.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeight.Medium
            });
        }

        var valueLabel = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = Brushes.Gray
        };
        DockPanel.SetDock(valueLabel, Dock.Right);
        topLine.Children.Add(valueLabel);
        stack.Children.Add(topLine);

        // With snapping on, user-set values land on tick positions: min 0 and step 5 allow 0, 5,
        // 10, and so on.
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            TickFrequency = step > 0 ? step : 1,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 4, 0, 0)
        };

        var binding = renderer.GetBindingPath("value", component);
        // The readout stays empty until Value first changes. It then shows the value rounded to
        // whole numbers (F0), so a step of 0.5 still displays integers. The model is updated only
        // when a binding path exists.
        slider.PropertyChanged += (s, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                valueLabel.Text = slider.Value.ToString("F0");
                if (!string.IsNullOrEmpty(binding))
                {
                    renderer.UpdateDataModel(binding, slider.Value);
                }
            }
        };

        stack.Children.Add(slider);
        return stack;
    }

    private static Control CreateTabs(A2UIComponent component, A2UIRendererControl renderer)
    {
        var tabControl = new TabControl
        {
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 4)
        };

        // Tabs are read from the raw Props entry, and only a JArray of objects produces tab items.
        if (component.Props.TryGetValue("tabs", out var tabsObj))
        {
            if (tabsObj is Newtonsoft.Json.Linq.JArray jTabs)
            {
                foreach (var tabToken in jTabs)
                {
                    if (tabToken is Newtonsoft.Json.Linq.JObject jTab)
                    {
                        // Entries that are not objects are skipped. A tab without a label is
                        // headed "Tab".
                        var tabLabel = jTab["label"]?.ToString() ?? "Tab";
                        var tabItem = new TabItem { Header = tabLabel };

                        // A tab without a children array gets a header and no content.
                        if (jTab["children"] is Newtonsoft.Json.Linq.JArray jTabChildren)
                        {
                            var contentStack = new StackPanel { Margin = new Thickness(8) };
                            foreach (var childToken in jTabChildren)
                            {
                                // Each id is wrapped in a temporary parent whose only child is
                                // that id, so RenderChildren renders exactly that component.
                                // Making one call per id keeps the order of the children array.
                                var childId = childToken.ToString();
                                // We need a fake component collection to pass to Renderer Children logic
                                var fakeParent = new A2UIComponent
                                {
                                    Children = new List<string> { childId }
                                };
                                var childViews = renderer.RenderChildren(fakeParent);
                                foreach (var child in childViews)
                                {
                                    contentStack.Children.Add(child);
                                }
                            }
                            tabItem.Content = contentStack;
                        }

                        tabControl.Items.Add(tabItem);
                    }
                }
            }
        }

        return tabControl;
    }

    private static Control CreateDivider(A2UIComponent component, A2UIRendererControl renderer)
    {
        var orientation = renderer.GetProp(component, "orientation", "horizontal");

        // Only the exact string "vertical" gives a 1-pixel-wide line that stretches vertically.
        // Any other value gives a horizontal line.
        if (orientation == "vertical")
        {
            return new Border
            {
                Width = 1,
                Background = FindBrush("BorderBrush", Brushes.LightGray),
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }

        return new Border
        {
            Height = 1,
            Background = FindBrush("BorderBrush", Brushes.LightGray),
            Margin = new Thickness(0, 8, 0, 8)
        };
    }

    // ── A2UI v0.10 primitives: Dashboard ──
    //
    // The A2UI spec has no canonical type for the rich "hero + KPI + quick-action +
    // status" composition. We accept it as
    // `{"type":"Dashboard", "props":{"title": ..., "subtitle": ..., "icon": ...,
    // "columns": "3", "children": ["header-card", "kpi-1", ..., "quick-actions", "status"]}}`
    // and render a header followed by an N-column grid that lays out the child
    // components. The header honors the agent's `accent` and `headerVariant` props
    // when set, otherwise it falls back to a default blue-to-violet gradient.

    private static Control CreateDashboard(A2UIComponent component, A2UIRendererControl renderer)
    {
        var title = renderer.GetProp(component, "title", "Dashboard");
        var subtitle = renderer.GetProp(component, "subtitle", "");
        var icon = renderer.GetProp(component, "icon", "");
        // columns and gap are read as object so that native numbers and strings both reach the
        // clamping parsers below.
        var columnsRaw = renderer.GetProp<object>(component, "columns", 3);
        var gapRaw = renderer.GetProp<object>(component, "gap", 16);
        // The ?? guards and the null-forgiving ToString leave headerVariant and accent as non-null
        // strings, so the string comparisons and the hex parse further down never see null.
        var headerVariant = (renderer.GetProp(component, "headerVariant", "gradient") ?? "gradient").ToString()!;
        var accent = (renderer.GetProp(component, "accent", "") ?? "").ToString()!;

        // columns is clamped to 1..6 and defaults to 3 when it can't be parsed: "3.5" fails
        // integer parsing and "10" becomes 6. gap is clamped to 0..64 and accepts a px suffix.
        var columns = ParseIntClamp(columnsRaw, 3, 1, 6);
        var gap = ParseDoubleClamp(gapRaw, 16, 0, 64);

        // ClipToBounds keeps the header background inside the 16-pixel rounded corners.
        var root = new Border
        {
            CornerRadius = new CornerRadius(16),
            Background = FindBrush("CardBackground", Brushes.White),
            BorderBrush = FindBrush("BorderBrush", new SolidColorBrush(Color.FromArgb(0x1E, 0x00, 0x00, 0x00))),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 8),
            ClipToBounds = true,
            // Subtle drop shadow.
            BoxShadow = new global::Avalonia.Media.BoxShadows(new global::Avalonia.Media.BoxShadow
            {
                OffsetY = 6,
                Blur = 24,
                Color = Color.FromArgb(0x26, 0, 0, 0)
            })
        };

        var stack = new StackPanel { Spacing = 0 };

        // Header banner: gradient by default, plain accent or card background on alternative
        // headerVariants.
        bool isMinimal = string.Equals(headerVariant, "minimal", StringComparison.OrdinalIgnoreCase);
        // Minimal headers sit on the card background and use theme text colors. Gradient and solid
        // headers use white text and a white subtitle with alpha 0xDC.
        var foreground = isMinimal
            ? FindBrush("TextPrimary", Brushes.Black)
            : (IBrush)Brushes.White;
        var alphaForeground = isMinimal
            ? FindBrush("TextMuted", Brushes.Gray)
            : (IBrush)new SolidColorBrush(Color.FromArgb(0xDC, 0xFF, 0xFF, 0xFF));

        // Eyebrow row: optional icon chip + title/subtitle stack.
        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (!string.IsNullOrWhiteSpace(icon))
        {
            // On colored headers the chip is translucent white (alpha 0x40) over the banner. The
            // icon itself is white in every variant.
            var iconBgBrush = !isMinimal
                ? (IBrush)new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF))
                // Minimal variants pick up the agent's accent so the dashboard still echoes the brand.
                : ResolveAccentBrush(accent, "AccentBlue", Color.FromRgb(0x3B, 0x82, 0xF6));
            var iconChip = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(12),
                Background = iconBgBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new MaterialIcon
                {
                    Kind = MapLucideToMaterial(icon),
                    Width = 24,
                    Height = 24,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            headerRow.Children.Add(iconChip);
        }

        var headerStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        headerStack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = foreground,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            headerStack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 13,
                Foreground = alphaForeground,
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
            });
        }
        headerRow.Children.Add(headerStack);

        // The variant is lowercased here, so "Solid" and "SOLID" match too. Any value other than
        // solid or minimal, including an empty one, gets the gradient.
        var headerVariantLower = (headerVariant ?? "gradient").ToLowerInvariant();
        IBrush headerBackground = headerVariantLower switch
        {
            "solid" => ResolveAccentBrush(accent, "AccentBlue", Color.FromRgb(0x3B, 0x82, 0xF6)),
            "minimal" => FindBrush("CardBackground", Brushes.White),
            _ => BuildHeaderGradient(accent)
        };

        // Only the minimal header draws a 1-pixel bottom border to separate it from the body.
        var headerBorder = new Border
        {
            Padding = new Thickness(24, 22, 24, 22),
            Background = headerBackground,
            BorderBrush = isMinimal ? FindBrush("BorderBrush", Brushes.LightGray) : null,
            BorderThickness = isMinimal ? new Thickness(0, 0, 0, 1) : new Thickness(0),
            Child = headerRow
        };
        stack.Children.Add(headerBorder);

        // Body: render each child component ourselves and arrange them into a grid using
        // columns + gap, so we can honor per-child visibility and an explicit column/row
        // span via Style.colSpan / Style.rowSpan.
        var grid = new Grid();
        // Columns are equal star widths; rows are added on demand while children are placed.
        for (int i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        int currentCol = 0;
        int currentRow = 0;
        if (component.Children != null)
        {
            foreach (var childId in component.Children)
            {
                // Child ids the renderer can't resolve are skipped without a placeholder.
                var childComponent = renderer.GetComponentById(childId);
                if (childComponent == null) continue;
                // Visibility gate: a child may opt out by setting visible=false. Accept both
                // the JSON-literal string ("false") and a native bool.
                if (childComponent.Visible != null &&
                    childComponent.Visible.Literal is bool adVisBool && !adVisBool)
                {
                    continue;
                }
                // Any other Visible literal, such as a missing Visible, "true" or an unrelated
                // string, lets the child render.
                if (childComponent.Visible != null &&
                    childComponent.Visible.Literal is string adVisStr &&
                    adVisStr.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Children are built with Create directly instead of RenderChildren, so each
                // control can be paired with its component's Style spans.
                var rendered = Create(childComponent, renderer);
                if (rendered == null) continue;

                // colSpan is capped at the column count and rowSpan at 6. Missing, non-numeric or
                // non-positive values mean 1.
                int span = ReadStyleSpan(childComponent, "colSpan", defaultValue: 1, max: columns);
                int rowSpan = ReadStyleSpan(childComponent, "rowSpan", defaultValue: 1, max: 6);

                // If the child would overflow the row, wrap to a new one.
                if (currentCol + span > columns)
                {
                    // Wrapping example with 3 columns and spans 1, 2, 2, 1: the first two children
                    // fill row 0, the third starts row 1 at column 0, and the fourth fits into
                    // column 2 of row 1.
                    currentCol = 0;
                    currentRow++;
                }

                // Auto-height row definitions are added until the grid reaches the last row this
                // child spans. For example, rowSpan 2 placed at row 1 makes sure rows 0 to 2
                // exist.
                while (grid.RowDefinitions.Count <= currentRow + rowSpan - 1)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                }

                Grid.SetColumn(rendered, currentCol);
                Grid.SetRow(rendered, currentRow);
                Grid.SetColumnSpan(rendered, span);
                Grid.SetRowSpan(rendered, rowSpan);
                // Half the gap on every side puts neighbouring children a full gap apart: gap 16
                // gives 8 pixels per side.
                rendered.Margin = new Thickness(gap / 2);
                grid.Children.Add(rendered);

                currentCol += span;
                // After a child fills the last column, the cursor moves to the next row. The wrap
                // check above therefore triggers only for spans that don't fit into the columns
                // left in the current row.
                if (currentCol >= columns)
                {
                    currentCol = 0;
                    currentRow++;
                }
            }
        }

        // Body padding is 24 minus the children's half-gap margin, so their outer edges sit 24
        // pixels in. Gap 16 gives padding 16, and gap 64 would give -8, which is raised to 0.
        var bodyBorder = new Border
        {
            Padding = new Thickness(Math.Max(0, 24 - gap / 2)),
            Background = FindBrush("PageBackground", new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFC))),
            Child = grid
        };
        stack.Children.Add(bodyBorder);

        root.Child = stack;
        return root;
    }

    /// <summary>
    /// Reads a Style key as an int, falling back to the supplied default if the property is
    /// missing, unparseable or not positive. Capped at max so a malformed value never breaks layout.
    /// </summary>
    private static int ReadStyleSpan(A2UIComponent c, string key, int defaultValue, int max)
    {
        // Style values go through int.TryParse, so "2" works, while "2.0" or "span 2" fall back to
        // the default.
        if (c.Style != null && c.Style.TryGetValue(key, out var raw) && int.TryParse(raw, out var n) && n > 0)
        {
            return Math.Min(n, max);
        }
        return defaultValue;
    }

    /// <summary>
    /// Configuration values may arrive as native numbers or as their string forms.
    /// Accepts either; falls back to the default when the value is missing or unparseable.
    /// </summary>
    private static int ParseIntClamp(object? raw, int defaultValue, int min, int max)
        => raw == null
            ? defaultValue
            : int.TryParse(raw.ToString(), out var n)
                ? Math.Clamp(n, min, max)
                : defaultValue;

    /// <summary>
    /// Counterpart of ParseIntClamp for fractional values like <c>gap</c>. Strips
    /// CSS-unit markers (<c>px</c>) so values like <c>"14px"</c> still parse.
    /// </summary>
    private static double ParseDoubleClamp(object? raw, double defaultValue, double min, double max)
        => raw == null
            ? defaultValue
            : double.TryParse(raw.ToString()?.Replace("px", "").Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
                ? Math.Clamp(n, min, max)
                : defaultValue;

    /// <summary>
    /// Resolves an accent hex like "#1A73E8" into an Avalonia brush, falling back to the
    /// named theme resource (or the hard fallback color) when not parseable.
    /// </summary>
    private static IBrush ResolveAccentBrush(string accent, string fallbackResource, Color hardFallback)
    {
        // An accent hex that parses takes precedence over the theme. Otherwise the named resource
        // is used, and failing that, a new brush in the hard-coded color.
        if (TryParseHexColor(accent, out var c))
        {
            return new SolidColorBrush(c);
        }
        return FindBrush(fallbackResource, new SolidColorBrush(hardFallback));
    }

    /// <summary>
    /// Builds the dashboard header gradient. Uses the agent's accent plus a darkened
    /// variant of it, and falls back to a blue-to-violet pairing by default.
    /// </summary>
    private static IBrush BuildHeaderGradient(string accent)
    {
        Color start, end;
        // The byte casts truncate. Accent #FF8040 gives an end stop of (178, 89, 44), since 255 ×
        // 0.7 = 178.5, 128 × 0.7 = 89.6 and 64 × 0.7 = 44.8.
        if (TryParseHexColor(accent, out var c))
        {
            start = c;
            // Cheap "darken" for the second stop.
            end = Color.FromRgb((byte)(c.R * 0.7), (byte)(c.G * 0.7), (byte)(c.B * 0.7));
        }
        else
        {
            start = Color.FromRgb(0x3B, 0x82, 0xF6);   // AccentBlue
            end = Color.FromRgb(0x8B, 0x5C, 0xF6);      // Violet
        }

        var stops = new GradientStops
        {
            new GradientStop(start, 0.0),
            new GradientStop(end, 1.0)
        };

        // The gradient runs diagonally from top-left to bottom-right, in coordinates relative to
        // the header's bounds.
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = stops
        };
    }

    /// <summary>Parses #RRGGBB hex; case-insensitive, ignores leading '#'.</summary>
    private static bool TryParseHexColor(string? raw, out Color color)
    {
        // color stays default, an all-zero transparent black, on every false return.
        color = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // TrimStart removes every leading '#', and exactly six characters must remain. Three-digit
        // shorthand like #abc and eight-digit forms with alpha are rejected.
        var t = raw.Trim().TrimStart('#');
        if (t.Length != 6) return false;
        try
        {
            // HexNumber parsing ignores case. A pair that is not hex, such as "G1", throws, and
            // the catch returns false.
            var r = byte.Parse(t.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            var g = byte.Parse(t.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            var b = byte.Parse(t.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            color = Color.FromRgb(r, g, b);
            return true;
        }
        catch
        {
            // Swallow parse errors - caller falls back to the default.
            return false;
        }
    }

    // ── Fallback ──

    private static Control CreateUnknown(A2UIComponent component)
    {
        // Shows the unmatched type name in a small grey italic line. The chart path also uses it
        // when the plot type can't be loaded.
        return new TextBlock
        {
            Text = "[Unbekannt: " + component.Type + "]",
            FontStyle = FontStyle.Italic,
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new Thickness(4)
        };
    }

    // ── Helpers ──

    /// <summary>Finds a brush in the Avalonia theme resource dictionary, falling back to a default.</summary>
    private static IBrush FindBrush(string key, IBrush fallback)
    {
        // Looks the key up in the application's resources for the current theme variant, so light
        // and dark themes can supply different brushes. A missing application, an unknown key or a
        // value that is not a brush all return the fallback.
        var app = global::Avalonia.Application.Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var value))
        {
            if (value is IBrush brush)
            {
                return brush;
            }
        }
        return fallback;
    }

    /// <summary>Map Lucide icon name to a Material icon kind for rendering in Avalonia.</summary>
    private static Material.Icons.MaterialIconKind MapLucideToMaterial(string lucideName) => lucideName switch
    {
        "Mail" or "mail" => MaterialIconKind.Email,
        "UserCheck" or "user-check" => MaterialIconKind.AccountCheck,
        "FileBarChart" or "file-bar-chart" => MaterialIconKind.FileChart,
        "clipboard-list" or "ClipboardList" => MaterialIconKind.ClipboardList,
        "Receipt" or "receipt" => MaterialIconKind.Receipt,
        "PenLine" or "pen-line" => MaterialIconKind.PenPlus,
        "BarChart3" or "bar-chart-3" => MaterialIconKind.ChartBar,
        "CalendarDays" or "calendar-days" => MaterialIconKind.CalendarMonth,
        "headphones" or "HeadphonesIcon" => MaterialIconKind.Headset,
        "share-2" or "Share2" => MaterialIconKind.ShareVariant,
        "FileSearch" or "file-search" => MaterialIconKind.FileFind,
        "Search" or "search" => MaterialIconKind.Magnify,
        "Star" or "star" => MaterialIconKind.Star,
        "Heart" or "heart" => MaterialIconKind.Heart,
        "Check" or "check" => MaterialIconKind.Check,
        "X" or "x" => MaterialIconKind.Close,
        "Plus" or "plus" => MaterialIconKind.Plus,
        "Minus" or "minus" => MaterialIconKind.Minus,
        "Settings" or "settings" => MaterialIconKind.Cog,
        "Home" or "home" => MaterialIconKind.Home,
        "Zap" or "zap" => MaterialIconKind.Flash,
        _ => MaterialIconKind.Star
    };
}
