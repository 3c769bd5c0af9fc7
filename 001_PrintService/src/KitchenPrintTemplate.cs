using System.Text.Json;

namespace PrintService;

/// <summary>
/// Print layout: a paper width plus an ordered list of elements. A file that yields no usable
/// elements gives the built-in layout for the requested paper instead.
/// </summary>
internal sealed class KitchenPrintTemplate
{
    /// <summary>
    /// Built-in 80 mm layout. An entry with "arrayname" repeats its child "value" list for each
    /// item, and "format" carries the %s, %g or %d placeholder for the value.
    /// </summary>
    public const string Default80Json = @"{
  ""width"": 80,
  ""general"": [
    { ""value"": ""group_name"", ""align"": 1, ""style"": 1, ""size"": 18, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s\n"" },
    { ""value"": ""desk_name"", ""style"": 1, ""size"": 18, ""font"": ""Bahnschrift Condensed"", ""format"": ""Mesa: %s    "" },
    { ""value"": ""zona_name"", ""style"": 1, ""size"": 18, ""font"": ""Bahnschrift Condensed"", ""format"": ""Zona: %s\n"" },
    { ""value"": ""user_name"", ""size"": 14, ""font"": ""Bahnschrift Condensed"", ""format"": ""Usuario: %s    "" },
    { ""value"": ""order_time_short"", ""size"": 14, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s\n"" },
    { ""format"": ""----------------------------------------\n"" },
    { ""arrayname"": ""items"", ""value"": [
        { ""value"": ""qty"", ""style"": 1, ""size"": 22, ""font"": ""Bahnschrift Condensed"", ""format"": ""%g × "" },
        { ""value"": ""user_code"", ""style"": 1, ""size"": 22, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s "" },
        { ""value"": ""product_name"", ""style"": 1, ""size"": 22, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s\n"" },
        { ""value"": ""product_name2"", ""style"": 1, ""size"": 20, ""font"": ""Bahnschrift Condensed"", ""left"": 2, ""format"": ""%s\n"" },
        { ""value"": ""remark"", ""style"": 1, ""size"": 18, ""font"": ""Bahnschrift Condensed"", ""left"": 2, ""format"": ""* %s\n"" },
        { ""format"": ""----------------------------------------\n"" }
      ]
    }
  ]
}";

    /// <summary>
    /// Built-in 40 mm layout. It has no separator lines, and it places idx and item_total by "left"
    /// offsets.
    /// </summary>
    public const string Default40Json = @"{
  ""width"": 40,
  ""general"": [
    { ""value"": ""group_name"", ""style"": 1, ""size"": 12, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s "" },
    { ""value"": ""idx"", ""left"": 18, ""size"": 10, ""format"": ""[%d"" },
    { ""value"": ""item_total"", ""left"": 23, ""size"": 10, ""format"": ""/%d]\n"" },
    { ""value"": ""desk_name"", ""style"": 1, ""size"": 12, ""font"": ""Bahnschrift Condensed"", ""format"": ""Mesa:%s  "" },
    { ""value"": ""order_time_short"", ""size"": 10, ""format"": ""%s\n"" },
    { ""arrayname"": ""items"", ""value"": [
        { ""value"": ""qty"", ""style"": 1, ""size"": 13, ""font"": ""Bahnschrift Condensed"", ""format"": ""%g× "" },
        { ""value"": ""user_code"", ""style"": 1, ""size"": 13, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s "" },
        { ""value"": ""product_name"", ""style"": 1, ""size"": 13, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s\n"" },
        { ""value"": ""product_name2"", ""style"": 1, ""size"": 12, ""font"": ""Bahnschrift Condensed"", ""format"": ""%s\n"" },
        { ""value"": ""remark"", ""style"": 1, ""size"": 11, ""font"": ""Bahnschrift Condensed"", ""format"": ""*%s\n"" }
      ]
    }
  ]
}";

    public int Width { get; set; }
    public List<PrintTemplateElement> General { get; set; } = new();

    public static KitchenPrintTemplate LoadFromFile(string file, int paperType)
    {
        // The byte order mark picks the encoding. A file without one is read as UTF-8.
        var text = File.ReadAllText(file, DetectEncoding(file));
        using var doc = JsonDocument.Parse(text);
        return FromJson(doc.RootElement, paperType);
    }

    /// <summary>
    /// Reads at most four bytes. A shorter file leaves the rest zero, which matches no mark, so it
    /// falls through to UTF-8.
    /// </summary>
    private static System.Text.Encoding DetectEncoding(string file)
    {
        var bytes = new byte[4];
        using (var fs = File.OpenRead(file))
        {
            _ = fs.Read(bytes, 0, bytes.Length);
        }

        if (bytes[0] == 0xff && bytes[1] == 0xfe) return System.Text.Encoding.Unicode;
        if (bytes[0] == 0xfe && bytes[1] == 0xff) return System.Text.Encoding.BigEndianUnicode;
        if (bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf) return System.Text.Encoding.UTF8;
        return System.Text.Encoding.UTF8;
    }

    private static KitchenPrintTemplate FromJson(JsonElement root, int paperType)
    {
        // Width starts as the requested paper width and is replaced only when the file has an
        // integer "width".
        var t = new KitchenPrintTemplate { Width = paperType };
        if (root.ValueKind != JsonValueKind.Object)
        {
            // Any paperType other than 40 gets the 80 mm default.
            return paperType == 40 ? CreateDefault40() : CreateDefault80();
        }

        if (TryGet(root, "width", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var width))
            t.Width = width;

        if (TryGet(root, "general", out var general) && general.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in general.EnumerateArray())
                t.General.Add(PrintTemplateElement.FromJson(e));
        }

        // A missing or empty "general" also falls back, so a file can never produce an empty
        // layout.
        if (t.General.Count == 0)
            return paperType == 40 ? CreateDefault40() : CreateDefault80();

        return t;
    }

    /// <summary>
    /// Key lookup ignores case. When keys differ only by case, the first one wins.
    /// </summary>
    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Parses the embedded JSON on every call, so each caller gets its own instance to modify.
    /// </summary>
    public static KitchenPrintTemplate CreateDefault80()
    {
        using var doc = JsonDocument.Parse(Default80Json);
        return FromJson(doc.RootElement, 80);
    }

    public static KitchenPrintTemplate CreateDefault40()
    {
        using var doc = JsonDocument.Parse(Default40Json);
        return FromJson(doc.RootElement, 40);
    }
}

/// <summary>
/// One layout entry. It is either a single field named by Value, or a repeated group (ArrayName
/// plus Children) when "value" is an array.
/// </summary>
internal sealed class PrintTemplateElement
{
    public string? Value { get; set; }
    public string? Format { get; set; }
    public string? Font { get; set; }
    public int? Size { get; set; }
    public int? Style { get; set; }
    public int? Left { get; set; }
    public int? Top { get; set; }
    public int? Width { get; set; }
    public int? Align { get; set; }
    public int? TextAlign { get; set; }
    /// <summary>
    /// Only an explicit false, or a "false" string, hides an element.
    /// </summary>
    public bool Visible { get; set; } = true;
    public bool? SkipIfEmpty { get; set; }
    public string? ArrayName { get; set; }
    public List<PrintTemplateElement> Children { get; set; } = new();

    public static PrintTemplateElement FromJson(JsonElement el)
    {
        var x = new PrintTemplateElement();
        // A non-object entry becomes an empty element instead of failing the whole load.
        if (el.ValueKind != JsonValueKind.Object) return x;

        x.Value = GetString(el, "value");
        x.Format = GetString(el, "format");
        x.Font = GetString(el, "font");
        x.Size = GetInt(el, "size");
        x.Style = GetInt(el, "style");
        x.Left = GetInt(el, "left");
        x.Top = GetInt(el, "top");
        x.Width = GetInt(el, "width");
        x.Align = GetInt(el, "align");
        x.TextAlign = GetInt(el, "text_align");
        x.ArrayName = GetString(el, "arrayname");
        // "arryname" is accepted when "arrayname" is absent or blank.
        if (string.IsNullOrWhiteSpace(x.ArrayName))
            x.ArrayName = GetString(el, "arryname");

        var visible = GetBool(el, "visible");
        if (visible.HasValue) x.Visible = visible.Value;
        x.SkipIfEmpty = GetBool(el, "skipIfEmpty");

        // GetString above has already set Value to the array's raw JSON text, which is why it is
        // cleared here.
        if (TryGet(el, "value", out var v) && v.ValueKind == JsonValueKind.Array)
        {
            x.Value = null;
            foreach (var c in v.EnumerateArray())
                x.Children.Add(FromJson(c));
        }

        return x;
    }

    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static string? GetString(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var v)) return null;
        // A non-string token comes back as its raw JSON text, e.g. 18 gives "18".
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    private static int? GetInt(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var v)) return null;
        // A fractional or out-of-range number gives null, and so does an unparsable string. For
        // example, 18.5 gives null and "18" gives 18.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out i)) return i;
        return null;
    }

    private static bool? GetBool(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        // Any letter case of "true"/"false" parses, while "1" or "yes" give null.
        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        return null;
    }
}
