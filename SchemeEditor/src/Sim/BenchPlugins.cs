/*
 * Loads bench extensions from the Plugins folder beside the running assembly. LoadAll runs at most
 * once per process, loads every top-level .dll in name order, creates each non-abstract
 * IBenchPlugin type, calls Register on it and keeps it in Loaded, and records a failed file in
 * Errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SchemeEditor.Sim
{
    /// <summary>
    /// Загрузчик плагинов стенда из папки Plugins рядом с программой. Загрузка выполняется
    /// один раз, файлы берутся по порядку имён.
    /// </summary>
    public static class BenchPlugins
    {
        static bool _done;
        public static readonly List<IBenchPlugin> Loaded = new List<IBenchPlugin>();
        public static readonly List<string> Errors = new List<string>();
        public static string Folder
        {
            // If the directory name is null, "." is used, so the folder is resolved relative to
            // the current directory.
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", "Plugins"); }
        }

        public static void LoadAll()
        {
            if (_done) return;
            // The flag is set before loading starts, so a failed run is not retried by later
            // calls.
            _done = true;
            string dir = Folder;
            if (!Directory.Exists(dir)) return;
            string[] files = Directory.GetFiles(dir, "*.dll", SearchOption.TopDirectoryOnly);
            // Sorting makes the registration order independent of file system listing order.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string f in files)
            {
                try
                {
                    Assembly a = Assembly.LoadFrom(f);
                    Type[] types;
                    try { types = a.GetTypes(); }
                    catch (ReflectionTypeLoadException rex) { types = rex.Types; }
                    foreach (Type t in types)
                    {
                        if (t == null || t.IsAbstract || !typeof(IBenchPlugin).IsAssignableFrom(t)) continue;
                        // Requires a public parameterless constructor; an exception here or in
                        // Register stops the remaining types of this file, while plugins already
                        // added stay loaded.
                        IBenchPlugin p = (IBenchPlugin)Activator.CreateInstance(t);
                        p.Register();
                        Loaded.Add(p);
                    }
                }
                catch (BadImageFormatException) { /* не .NET-сборка — проигнорируем молча */ }
                catch (Exception ex) { Errors.Add(Path.GetFileName(f) + ": " + ex.Message); }
            }
        }
    }
}
