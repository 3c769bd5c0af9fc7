/*
 * Loads and saves a kitchen print template stored as JSON, made of a page width and a tree of
 * print elements. Loading picks a text encoding from the file's leading bytes, parses the JSON
 * leniently and builds the element tree recursively through PrintTemplateElement.FromJson.
 * Property lookups ignore letter case, and numbers or booleans written as strings are also
 * accepted. Saving walks the same tree through WriteJson and writes indented UTF-8 without a BOM.
 * Optional properties are written only when set, so the output is compact.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PrintTemplateEditor
{
    /// <summary>
    /// 厨房打印模板（JSON）的对象模型与存取。
    /// </summary>
    internal sealed class KitchenPrintTemplate
    {
        /// <summary>
        /// Stays at 80 when the file has no "width" or its value does not fit in an Int32.
        /// </summary>
        public int Width { get; set; } = 80;
        /// <summary>
        /// Browsable(false) keeps the element list out of a property grid, so only Width is shown
        /// there.
        /// </summary>
        [Browsable(false)]
        public List<PrintTemplateElement> General { get; set; } = new List<PrintTemplateElement>();

        public static KitchenPrintTemplate LoadFromFile(string file)
        {
            string json = File.ReadAllText(file, DetectEncoding(file));
            // Trailing commas are allowed so that hand-edited templates such as [ {...}, ] still
            // parse.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
            });
            return FromJson(doc.RootElement);
        }

        private static Encoding DetectEncoding(string file)
        {
            // 简易 BOM 探测：UTF-16 LE/BE、UTF-8 BOM，否则按 UTF-8 读取。
            var bytes = new byte[4];
            using (var fs = File.OpenRead(file))
            {
                // A file shorter than four bytes leaves the remaining slots at zero, and zeros
                // match none of the BOM checks below.
                fs.Read(bytes, 0, bytes.Length);
            }
            if (bytes[0] == 0xFF && bytes[1] == 0xFE) return Encoding.Unicode;       // UTF-16 LE
            if (bytes[0] == 0xFE && bytes[1] == 0xFF) return Encoding.BigEndianUnicode;
            // The UTF-8 BOM case and the fallback return the same encoding; the check only makes
            // the accepted marks explicit.
            if (bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF) return Encoding.UTF8;
            return Encoding.UTF8; // 默认 UTF-8 无 BOM
        }

        private static KitchenPrintTemplate FromJson(JsonElement root)
        {
            var t = new KitchenPrintTemplate();
            // A root that is not an object, such as a bare array, gives a template with the
            // defaults: width 80 and no elements.
            if (root.ValueKind != JsonValueKind.Object) return t;

            if (TryGet(root, "width", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var iw)) t.Width = iw;

            if (TryGet(root, "general", out var g) && g.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in g.EnumerateArray())
                {
                    t.General.Add(PrintTemplateElement.FromJson(item));
                }
            }
            return t;
        }

        /// <summary>
        /// Scans the properties in order and returns the first name that matches ignoring case, so
        /// with both "Width" and "width" present the earlier one wins.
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

        public void SaveToFile(string file)
        {
            var options = new JsonWriterOptions { Indented = true };
            using var ms = new MemoryStream();
            // The writer sits in its own block so that disposing it flushes into the stream before
            // ms.ToArray reads the bytes; reading first would give truncated or empty JSON.
            using (var writer = new Utf8JsonWriter(ms, options))
            {
                writer.WriteStartObject();
                writer.WriteNumber("width", Width);
                writer.WritePropertyName("general");
                writer.WriteStartArray();
                foreach (var el in General) el.WriteJson(writer);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            // UTF8Encoding(false) writes the file without a BOM.
            File.WriteAllText(file, Encoding.UTF8.GetString(ms.ToArray()), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// 模板中的单个元素；value 为数组时其内容作为子元素。
    /// </summary>
    internal sealed class PrintTemplateElement
    {
        public bool Visible { get; set; } = true;
        public string Value { get; set; }
        [Browsable(false)]
        public List<PrintTemplateElement> Children { get; set; } = new List<PrintTemplateElement>();
        public string Format { get; set; }
        public string Font { get; set; }
        public int? Size { get; set; }
        public int? Style { get; set; }
        public int? Left { get; set; }
        public int? Top { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? Align { get; set; }
        public int? TextAlign { get; set; }
        public bool? SkipIfEmpty { get; set; }

        /// <summary>列表/循环元素的数组变量名。</summary>
        public string ArrayName { get; set; }

        /// <summary>
        /// Chooses a label by priority: loop name, then value, then format, then a fixed text. For
        /// example, ArrayName "items" gives "循环: items", and a Format of "A\nB" with no value gives
        /// "A↵B", so the label fits on one line.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ArrayName))
                    return $"循环: {ArrayName}";
                if (!string.IsNullOrWhiteSpace(Value))
                    return Value;
                if (!string.IsNullOrWhiteSpace(Format))
                    return Format.Replace("\n", "↵");
                return "文本元素";
            }
        }

        public static PrintTemplateElement FromJson(JsonElement el)
        {
            var pte = new PrintTemplateElement();
            if (el.ValueKind != JsonValueKind.Object) return pte;

            pte.Value = GetString(el, "value");
            pte.Format = GetString(el, "format");
            pte.Font = GetString(el, "font");
            pte.Size = GetInt(el, "size");
            pte.Style = GetInt(el, "style");
            pte.Left = GetInt(el, "left");
            pte.Top = GetInt(el, "top");
            pte.Width = GetInt(el, "width");
            pte.Height = GetInt(el, "height");
            pte.Align = GetInt(el, "align");
            pte.TextAlign = GetInt(el, "text_align");
            // Both the correct spelling and the misspelled key are read, but WriteJson only writes
            // "arrayname", so saving a loaded file normalizes the key.
            pte.ArrayName = GetString(el, "arrayname");
            if (string.IsNullOrWhiteSpace(pte.ArrayName))
                pte.ArrayName = GetString(el, "arryname"); // legacy typo support

            var visible = GetBool(el, "visible");
            // A missing or unparseable "visible" leaves the default of true.
            if (visible.HasValue) pte.Visible = visible.Value;
            pte.SkipIfEmpty = GetBool(el, "skipIfEmpty");

            // An array value stands for child elements. Value is cleared because GetString above
            // has already stored the array's raw JSON text in it.
            if (TryGet(el, "value", out var v) && v.ValueKind == JsonValueKind.Array)
            {
                pte.Value = null;
                foreach (var child in v.EnumerateArray())
                    pte.Children.Add(PrintTemplateElement.FromJson(child));
            }
            return pte;
        }

        public void WriteJson(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            // Only false is written, because a missing key reads back as true.
            if (!Visible) w.WriteBoolean("visible", Visible);
            if (SkipIfEmpty.HasValue) w.WriteBoolean("skipIfEmpty", SkipIfEmpty.Value);
            if (!string.IsNullOrWhiteSpace(ArrayName)) w.WriteString("arrayname", ArrayName);
            // Children take priority over Value, so an element with both saves only its children.
            if (Children != null && Children.Count > 0)
            {
                w.WritePropertyName("value");
                w.WriteStartArray();
                foreach (var c in Children) c.WriteJson(w);
                w.WriteEndArray();
            }
            else if (!string.IsNullOrWhiteSpace(Value))
            {
                w.WriteString("value", Value);
            }
            // Unlike Value and Font, Format is kept when it holds only whitespace, so a format of
            // just "\n" survives a save.
            if (!string.IsNullOrEmpty(Format)) w.WriteString("format", Format);
            if (!string.IsNullOrWhiteSpace(Font)) w.WriteString("font", Font);
            if (Size.HasValue) w.WriteNumber("size", Size.Value);
            if (Style.HasValue) w.WriteNumber("style", Style.Value);
            if (Left.HasValue) w.WriteNumber("left", Left.Value);
            if (Top.HasValue) w.WriteNumber("top", Top.Value);
            if (Width.HasValue) w.WriteNumber("width", Width.Value);
            if (Height.HasValue) w.WriteNumber("height", Height.Value);
            if (Align.HasValue) w.WriteNumber("align", Align.Value);
            if (TextAlign.HasValue) w.WriteNumber("text_align", TextAlign.Value);
            w.WriteEndObject();
        }

        // ---------------- JSON helpers ----------------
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

        private static string GetString(JsonElement obj, string name)
        {
            if (!TryGet(obj, name, out var v)) return null;
            // Non-string values come back as their JSON text, so 12 becomes "12".
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
        }

        private static int? GetInt(JsonElement obj, string name)
        {
            if (!TryGet(obj, name, out var v)) return null;
            // Only whole numbers that fit in Int32 are accepted; 12.5 or a string like "abc" gives
            // null, and the property stays unset.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var iv)) return iv;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out iv)) return iv;
            return null;
        }

        private static bool? GetBool(JsonElement obj, string name)
        {
            if (!TryGet(obj, name, out var v)) return null;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            // String forms are matched ignoring case, so "True" and "false" are accepted.
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var bv)) return bv;
            return null;
        }

        public PrintTemplateElement Clone()
        {
            // MemberwiseClone copies every scalar and string property. The Children list is then
            // replaced with deep copies, so editing the copy's subtree leaves the original
            // unchanged.
            var copy = (PrintTemplateElement)MemberwiseClone();
            copy.Children = new List<PrintTemplateElement>();
            foreach (var c in Children) copy.Children.Add(c.Clone());
            return copy;
        }
    }
}
