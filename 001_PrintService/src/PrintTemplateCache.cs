/*
 * Keeps kitchen print templates for 80 and 40 paper widths in memory, parsed from files in a
 * Templates folder under the application base directory, and writes built-in default content for
 * any file that is missing. The dictionary and the two last-write stamps are read and changed only
 * under one lock. A file is reparsed only when forced or when its UTC last-write time differs from
 * the stored stamp, and a failed parse caches a built-in default instead. Get maps every width
 * other than 40 to 80 and loads the templates on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrintService
{
    internal static class PrintTemplateCache
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<int, KitchenPrintTemplate> _templates = new Dictionary<int, KitchenPrintTemplate>();
        /// <summary>
        /// Last-write time of each file at its last successful parse, MinValue before any. A failed
        /// parse leaves the stamp unchanged, so CheckAutoReload keeps retrying that file until it
        /// parses.
        /// </summary>
        private static DateTime _last80 = DateTime.MinValue;
        private static DateTime _last40 = DateTime.MinValue;

        public static string TemplateDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

        /// <summary>
        /// Without force, only templates that are not yet cached or whose file has changed are
        /// reparsed.
        /// </summary>
        public static void LoadAll(bool force = false)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(TemplateDir);
                EnsureDefaultFiles();
                LoadOneLocked(80, force);
                LoadOneLocked(40, force);
            }
        }

        public static void Reload()
        {
            LoadAll(true);
        }

        /// <summary>
        /// Meant to be polled: compares both files' write times with the stamps and reparses only
        /// the ones that changed.
        /// </summary>
        public static void CheckAutoReload()
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(TemplateDir);
                    EnsureDefaultFiles();
                    string p80 = GetTemplatePath(80);
                    string p40 = GetTemplatePath(40);
                    DateTime t80 = File.Exists(p80) ? File.GetLastWriteTimeUtc(p80) : DateTime.MinValue;
                    DateTime t40 = File.Exists(p40) ? File.GetLastWriteTimeUtc(p40) : DateTime.MinValue;
                    if (t80 != _last80) LoadOneLocked(80, true);
                    if (t40 != _last40) LoadOneLocked(40, true);
                }
            }
            catch
            {
                // Auto reload silencioso; no interrumpe impresión.
            }
        }

        public static KitchenPrintTemplate Get(int paperType)
        {
            // Any width other than 40 is treated as 80, for example 58 becomes 80.
            if (paperType != 40) paperType = 80;
            lock (_lock)
            {
                // The nested LoadAll takes the same lock again, which a C# lock allows on the
                // thread that already holds it.
                if (_templates.Count == 0) LoadAll(false);
                if (_templates.TryGetValue(paperType, out var tpl) && tpl != null) return tpl;
                if (_templates.TryGetValue(80, out var tpl80) && tpl80 != null) return tpl80;
            }
            // Reached only when no 80 template is cached.
            return KitchenPrintTemplate.CreateDefault80();
        }

        private static void LoadOneLocked(int paperType, bool force)
        {
            string path = GetTemplatePath(paperType);
            DateTime lastWrite = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            // A template that is cached and whose file is unchanged is left as it is unless the
            // load is forced.
            if (!force && _templates.ContainsKey(paperType))
            {
                if (paperType == 80 && lastWrite == _last80) return;
                if (paperType == 40 && lastWrite == _last40) return;
            }

            try
            {
                var tpl = KitchenPrintTemplate.LoadFromFile(path, paperType);
                _templates[paperType] = tpl;
                if (paperType == 80) _last80 = lastWrite;
                if (paperType == 40) _last40 = lastWrite;
            }
            catch
            {
                // The stamp is not updated here, so this default stays in place only until the
                // next successful load.
                _templates[paperType] = paperType == 40 ? KitchenPrintTemplate.CreateDefault40() : KitchenPrintTemplate.CreateDefault80();
            }
        }

        private static string GetTemplatePath(int paperType)
        {
            return Path.Combine(TemplateDir, paperType == 40 ? "kitchen_40.tpl" : "kitchen_80.tpl");
        }

        /// <summary>
        /// Writes a file only when it is missing and never overwrites one that exists.
        /// </summary>
        private static void EnsureDefaultFiles()
        {
            string p80 = GetTemplatePath(80);
            string p40 = GetTemplatePath(40);
            if (!File.Exists(p80))
            {
                File.WriteAllText(p80, KitchenPrintTemplate.Default80Json, Encoding.UTF8);
            }
            if (!File.Exists(p40))
            {
                File.WriteAllText(p40, KitchenPrintTemplate.Default40Json, Encoding.UTF8);
            }
        }
    }
}
