using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PrintService
{
    /// <summary>
    /// Turns a batch of queued records into printed kitchen tickets. Any exception from a printer
    /// reaches PrintWorker, which puts the whole batch back.
    /// </summary>
    internal static class PrintTaskProcessor
    {
        private static readonly Regex Placeholder = new Regex("%[sdg]");

        public static void ProcessBatch(string connStr, List<PrintTaskRecord> batch)
        {
            // Settings are read once a batch, so a change saved from the dialog applies to the next one.
            var settings = PrintTaskRepository.GetPrintSettings(connStr);
            foreach (var record in batch)
            {
                var task = ParseTask(record);
                if (task == null) continue;
                var targets = ResolveTargets(connStr, task);
                if (targets.Count == 0) continue;

                var rows = BuildRows(connStr, task, settings);
                foreach (var target in targets)
                {
                    var template = PrintTemplateCache.Get(target.PaperType);
                    foreach (var ticket in BuildTickets(rows, target.PrintMode))
                    {
                        using (var layout = TicketLayout.Create(template, task, ticket, settings))
                        {
                            for (int copy = 0; copy < target.Copies; copy++) Print(target.PrinterName, layout);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a record whose Data is empty or not a task, so it is skipped.
        /// </summary>
        internal static KitchenTask ParseTask(PrintTaskRecord record)
        {
            if (string.IsNullOrWhiteSpace(record?.Data)) return null;
            KitchenTask task;
            try { task = JsonSerializer.Deserialize<KitchenTask>(record.Data); }
            catch (JsonException) { return null; }
            if (task == null) return null;
            task.QueueId = record.ID;
            task.QueueTime = record.Time;
            return task;
        }

        /// <summary>
        /// The task's own printers, else its print group's, else its single printer; each with the
        /// paper type and print mode that hold for it and at least one copy.
        /// </summary>
        internal static List<PrintTarget> ResolveTargets(string connStr, KitchenTask task)
        {
            var targets = (task.Printers ?? new List<PrintTarget>()).Where(p => p != null).ToList();
            if (targets.Count == 0)
            {
                PrintGroupInfo group = null;
                if (task.PrintGroupId > 0) group = PrintTaskRepository.GetPrintGroupById(connStr, task.PrintGroupId);
                else if (!string.IsNullOrWhiteSpace(task.GroupName)) group = PrintTaskRepository.GetPrintGroupByName(connStr, task.GroupName);
                if (group != null)
                {
                    if (string.IsNullOrWhiteSpace(task.GroupName)) task.GroupName = group.GroupName;
                    targets = group.Targets;
                }
            }
            if (targets.Count == 0 && !string.IsNullOrWhiteSpace(task.Printer))
                targets.Add(new PrintTarget { PrinterName = task.Printer });

            return targets.Where(t => !string.IsNullOrWhiteSpace(t.PrinterName)).Select(t => new PrintTarget
            {
                ID = t.ID,
                PrinterName = t.PrinterName,
                Copies = Math.Max(1, t.Copies),
                PaperType = t.PaperType == 40 || t.PaperType == 80 ? t.PaperType : (task.PaperType == 40 || task.PaperType == 80 ? task.PaperType : 80),
                PrintMode = t.PrintMode == 1 || t.PrintMode == 2 ? t.PrintMode : (task.PrintMode == 1 || task.PrintMode == 2 ? task.PrintMode : 1)
            }).ToList();
        }

        /// <summary>
        /// Applies the settings to the task's items: zero prices, categories, merging, splitting,
        /// order and, in sort mode 3, a header row before each category.
        /// </summary>
        internal static List<KitchenTaskItem> BuildRows(string connStr, KitchenTask task, PrintSettings settings)
        {
            var items = (task.Items ?? new List<KitchenTaskItem>()).Where(x => x != null).ToList();
            if (!settings.PrintZeroPriceItems)
                items = items.Where(x => (x.Price ?? x.UnitPrice ?? x.LineTotal) != 0m).ToList();

            int mode = settings.KitchenSortMode;
            if (mode == 2 || mode == 3) ApplyCategories(connStr, task, items);

            if (settings.MergeSameKitchenItems)
            {
                var merged = new List<KitchenTaskItem>();
                foreach (var item in items)
                {
                    var same = merged.FirstOrDefault(m => m.ProductId == item.ProductId && m.ProductName == item.ProductName
                        && m.ProductName2 == item.ProductName2 && m.Remark == item.Remark && m.UserCode == item.UserCode);
                    if (same == null)
                    {
                        merged.Add(item.Clone());
                        continue;
                    }
                    same.Qty += item.Qty;
                    if (item.LineTotal.HasValue) same.LineTotal = (same.LineTotal ?? 0m) + item.LineTotal;
                }
                items = merged;
            }

            if (settings.SplitKitchenItemsByQty)
            {
                var split = new List<KitchenTaskItem>();
                foreach (var item in items)
                {
                    if (item.Qty <= 1)
                    {
                        split.Add(item);
                        continue;
                    }
                    decimal whole = Math.Floor(item.Qty);
                    for (int i = 0; i < whole; i++) split.Add(WithQty(item, 1m));
                    if (item.Qty > whole) split.Add(WithQty(item, item.Qty - whole));
                }
                items = split;
            }

            if (mode != 2 && mode != 3) return items.OrderBy(x => x.OrderNo).ToList();

            var sorted = items.OrderBy(x => x.CategorySortOrder).ThenBy(x => x.CategoryId).ThenBy(x => x.OrderNo).ToList();
            if (mode == 2) return sorted;

            var rows = new List<KitchenTaskItem>();
            KitchenTaskItem previous = null;
            foreach (var item in sorted)
            {
                if (previous == null || previous.CategorySortOrder != item.CategorySortOrder || previous.CategoryId != item.CategoryId)
                {
                    rows.Add(new KitchenTaskItem
                    {
                        IsCategoryHeader = true,
                        CategoryHeaderText = item.CategoryName,
                        CategoryId = item.CategoryId,
                        CategoryName = item.CategoryName,
                        CategorySortOrder = item.CategorySortOrder
                    });
                }
                rows.Add(item);
                previous = item;
            }
            return rows;
        }

        private static KitchenTaskItem WithQty(KitchenTaskItem item, decimal qty)
        {
            var copy = item.Clone();
            copy.Qty = qty;
            if (item.LineTotal.HasValue) copy.LineTotal = item.LineTotal * qty / item.Qty;
            return copy;
        }

        /// <summary>
        /// A detail row (its DetailId is the item's) wins over a product row. A failed lookup is
        /// ignored, and the categories the task carries stay.
        /// </summary>
        private static void ApplyCategories(string connStr, KitchenTask task, List<KitchenTaskItem> items)
        {
            List<CategoryLookupInfo> found;
            try { found = PrintTaskRepository.LoadKitchenItemCategories(connStr, task.SourceType, task.HoldId, task.SalesId, items); }
            catch { return; }

            foreach (var item in items)
            {
                var hit = found.FirstOrDefault(c => item.DetailId > 0 && c.DetailId == item.DetailId)
                    ?? found.FirstOrDefault(c => c.DetailId == 0 && item.ProductId > 0 && c.ProductId == item.ProductId);
                if (hit == null) continue;
                item.CategorySortOrder = hit.CategorySortOrder;
                if (hit.CategoryId > 0) item.CategoryId = hit.CategoryId;
                if (!string.IsNullOrWhiteSpace(hit.CategoryName)) item.CategoryName = hit.CategoryName;
            }
        }

        /// <summary>
        /// Print mode 1 gives one ticket with all rows; mode 2 one ticket for each item, without
        /// header rows. Idx is the position of the ticket's first item.
        /// </summary>
        internal static List<Ticket> BuildTickets(List<KitchenTaskItem> rows, int printMode)
        {
            int total = rows.Count(r => !r.IsCategoryHeader);
            if (printMode != 2) return new List<Ticket> { new Ticket { Rows = rows, Idx = 1, ItemTotal = total } };
            return rows.Where(r => !r.IsCategoryHeader)
                .Select((r, i) => new Ticket { Rows = new List<KitchenTaskItem> { r }, Idx = i + 1, ItemTotal = total })
                .ToList();
        }

        private static void Print(string printerName, TicketLayout layout)
        {
            using (var doc = new PrintDocument())
            {
                doc.DocumentName = "Kitchen ticket";
                doc.PrintController = new StandardPrintController();
                // The name is checked first: Mono fails on an unknown one with a NullReferenceException.
                if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"找不到打印机：{printerName}");
                doc.PrinterSettings.PrinterName = printerName;
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // PaperSize takes hundredths of an inch.
                doc.DefaultPageSettings.PaperSize = new PaperSize("Ticket", MmToHundredthInch(layout.Width), MmToHundredthInch(layout.Height));
                doc.PrintPage += (_, e) =>
                {
                    layout.Draw(e.Graphics);
                    e.HasMorePages = false;
                };
                doc.Print();
            }
        }

        private static int MmToHundredthInch(float mm) => (int)Math.Ceiling(mm / 25.4f * 100f);

        /// <summary>
        /// The text of a field for %s, %d or %g: snake_case JSON names of the row, then of the task,
        /// and the fields that only a ticket has. Null means empty.
        /// </summary>
        internal static string FieldText(string name, string format, KitchenTask task, KitchenTaskItem row, Ticket ticket, PrintSettings settings)
        {
            object value;
            switch (name)
            {
                case "idx": value = ticket.Idx; break;
                case "item_total": value = ticket.ItemTotal; break;
                case "order_time_short":
                    value = DateTime.TryParse(task.OrderTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                        ? time.ToString("HH:mm", CultureInfo.InvariantCulture) : task.OrderTime;
                    break;
                case "product_name2" when !settings.PrintName2: value = null; break;
                default: value = (row != null ? JsonField(row, name) : null) ?? JsonField(task, name); break;
            }
            if (value == null || value is string s && string.IsNullOrWhiteSpace(s)) return null;

            string spec = Placeholder.Match(format ?? string.Empty).Value;
            bool isNumber = decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var number);
            if (spec == "%d" && isNumber) return Math.Round(number).ToString("0", CultureInfo.InvariantCulture);
            if (isNumber && !(value is string)) return number.ToString("0.############################", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object JsonField(object source, string name)
        {
            foreach (var p in source.GetType().GetProperties())
            {
                var json = p.GetCustomAttribute<JsonPropertyNameAttribute>();
                if (json != null && SnakeCase(json.Name) == name) return p.GetValue(source);
            }
            return null;
        }

        private static string SnakeCase(string name) => Regex.Replace(name, "([A-Z])", "_$1").ToLowerInvariant();

        internal sealed class Ticket
        {
            public List<KitchenTaskItem> Rows { get; set; } = new List<KitchenTaskItem>();
            public int Idx { get; set; }
            public int ItemTotal { get; set; }
        }

        /// <summary>
        /// Lays a ticket out in millimetres: text runs placed along lines, measured in pixels on a
        /// screen graphics (Mono measures in pixels whatever the page unit), then drawn on the
        /// printer's page.
        /// </summary>
        internal sealed class TicketLayout : IDisposable
        {
            private const string DefaultFont = "Microsoft YaHei";
            private const float MmPerInch = 25.4f;
            private readonly Graphics _g;
            private readonly Bitmap _bitmap;
            private readonly StringFormat _format;
            private readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();
            private readonly List<(string Text, Font Font, float X)> _line = new List<(string, Font, float)>();
            private float _x, _y, _lineTop;

            public List<(string Text, Font Font, float X, float Y)> Runs { get; } = new List<(string, Font, float, float)>();
            public float Width { get; }
            public float Height => _y + 5f;

            private TicketLayout(float width)
            {
                Width = width;
                _bitmap = new Bitmap(1, 1);
                _g = Graphics.FromImage(_bitmap);
                _g.PageUnit = GraphicsUnit.Pixel;
                _format = (StringFormat)StringFormat.GenericTypographic.Clone();
                _format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            }

            public static TicketLayout Create(KitchenPrintTemplate template, KitchenTask task, Ticket ticket, PrintSettings settings)
            {
                var layout = new TicketLayout(template.Width > 0 ? template.Width : 80);
                foreach (var el in template.General)
                {
                    if (!el.Visible) continue;
                    if (string.IsNullOrWhiteSpace(el.ArrayName))
                    {
                        layout.AddElement(el, task, null, ticket, settings);
                        continue;
                    }
                    if (!string.Equals(el.ArrayName, "items", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var row in ticket.Rows)
                    {
                        if (row.IsCategoryHeader)
                        {
                            layout.AddHeader(row.CategoryHeaderText, el.Children.FirstOrDefault(c => c.Visible));
                            continue;
                        }
                        foreach (var child in el.Children.Where(c => c.Visible))
                            layout.AddElement(child, task, row, ticket, settings);
                    }
                }
                layout.EndLine(null);
                return layout;
            }

            private void AddElement(PrintTemplateElement el, KitchenTask task, KitchenTaskItem row, Ticket ticket, PrintSettings settings)
            {
                string text = el.Format ?? (string.IsNullOrWhiteSpace(el.Value) ? string.Empty : "%s");
                if (!string.IsNullOrWhiteSpace(el.Value))
                {
                    string value = FieldText(el.Value, text, task, row, ticket, settings);
                    if (value == null && el.SkipIfEmpty != false) return;
                    text = Placeholder.Replace(text, (value ?? string.Empty).Replace("$", "$$"), 1);
                }
                if (el.Top > 0) _lineTop = Math.Max(_lineTop, el.Top.Value);
                var font = GetFont(el.Font, el.Size ?? 10, el.Style ?? 0);
                var parts = text.Replace("\r", string.Empty).Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0) EndLine(font);
                    Place(parts[i], font, el.Left, el.Width, el.Align ?? el.TextAlign ?? 0);
                }
            }

            /// <summary>
            /// A category header: its text in bold on a line of its own, in the items' font.
            /// </summary>
            private void AddHeader(string text, PrintTemplateElement like)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                var font = GetFont(like?.Font, like?.Size ?? 10, (int)FontStyle.Bold);
                if (_line.Count > 0) EndLine(font);
                Place(text, font, null, null, 0);
                EndLine(font);
            }

            /// <summary>
            /// Places text on the current line from the cursor (or Left), aligned within Width or the
            /// paper; what does not fit wraps onto the next lines.
            /// </summary>
            private void Place(string text, Font font, int? left, int? width, int align)
            {
                while (text.Length > 0)
                {
                    float start = left.HasValue ? Math.Max(_x, left.Value) : _x;
                    float boxLeft = width.HasValue || align == 0 ? start : 0;
                    float boxRight = width.HasValue ? Math.Min(Width, start + width.Value) : Width;
                    int n = Fit(text, font, boxRight - boxLeft);
                    if (n == 0 && _line.Count > 0)
                    {
                        EndLine(font);
                        continue;
                    }
                    string part = text.Substring(0, Math.Max(n, 1));
                    text = text.Substring(part.Length);
                    if (text.Length > 0) part = part.TrimEnd();
                    float w = Measure(part, font);
                    float x = align == 1 ? boxLeft + (boxRight - boxLeft - w) / 2 : align == 2 ? boxRight - w : boxLeft;
                    _line.Add((part, font, Math.Max(0, x)));
                    _x = Math.Max(0, x) + w;
                    if (text.Length > 0)
                    {
                        EndLine(font);
                        text = text.TrimStart();
                    }
                }
            }

            /// <summary>
            /// How many characters fit in the width, broken after a space where one allows it; none
            /// when a word would be cut on a line that already has text. Trailing spaces may run
            /// past the edge.
            /// </summary>
            private int Fit(string text, Font font, float width)
            {
                if (Measure(text.TrimEnd(), font) <= width) return text.Length;
                int n = text.Length - 1;
                while (n > 0 && Measure(text.Substring(0, n).TrimEnd(), font) > width) n--;
                int space = text.LastIndexOf(' ', Math.Max(0, n - 1), n);
                return space > 0 ? space + 1 : _line.Count > 0 ? 0 : n;
            }

            private float Measure(string text, Font font)
            {
                return text.Length == 0 ? 0 : _g.MeasureString(text, font, PointF.Empty, _format).Width * MmPerInch / _g.DpiX;
            }

            /// <summary>
            /// Ends the line: its runs share its top, and it is as high as its tallest font (an empty
            /// line as high as the given font).
            /// </summary>
            private void EndLine(Font font)
            {
                if (_line.Count == 0 && font == null) return;
                // At 25.4 dots per inch a dot is a millimetre.
                float height = (_line.Count > 0 ? _line.Select(r => r.Font) : new[] { font }).Max(f => f.GetHeight(MmPerInch));
                foreach (var run in _line) Runs.Add((run.Text, run.Font, run.X, _y + _lineTop));
                _y += _lineTop + height;
                _line.Clear();
                _x = 0;
                _lineTop = 0;
            }

            private Font GetFont(string name, float size, int style, GraphicsUnit unit = GraphicsUnit.Point)
            {
                string key = $"{name}|{size}|{style}|{unit}";
                if (!_fonts.TryGetValue(key, out var font))
                {
                    font = new Font(string.IsNullOrWhiteSpace(name) ? DefaultFont : name, size > 0 ? size : 10, (FontStyle)(style & 0xF), unit);
                    _fonts[key] = font;
                }
                return font;
            }

            /// <summary>
            /// Draws in millimetres. Mono's printer graphics ignores the page unit and draws in
            /// points, and it sizes a font's points as 96 dpi pixels; so there the millimetres are
            /// turned into points and each font is given in pixels of its point size.
            /// </summary>
            public void Draw(Graphics g)
            {
                bool mono = Type.GetType("Mono.Runtime") != null;
                float scale = mono ? 72f / MmPerInch : 1f;
                if (!mono) g.PageUnit = GraphicsUnit.Millimeter;
                foreach (var run in Runs)
                {
                    var font = mono ? GetFont(run.Font.Name, run.Font.SizeInPoints, (int)run.Font.Style, GraphicsUnit.Pixel) : run.Font;
                    g.DrawString(run.Text, font, Brushes.Black, run.X * scale, run.Y * scale, _format);
                }
            }

            public void Dispose()
            {
                foreach (var font in _fonts.Values) font.Dispose();
                _format.Dispose();
                _g.Dispose();
                _bitmap.Dispose();
            }
        }
    }
}
