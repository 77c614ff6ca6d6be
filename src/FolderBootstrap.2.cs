using System;
using System.IO;
using BepInEx;

/// <summary>
/// Creates a mod-owned data folder (with a README.txt) and tolerates an unwritable parent: it
/// falls back to a sibling folder under BepInEx/plugins.
/// </summary>
public static class FolderBootstrap
{
    /// <summary>Ensures &lt;parent&gt;/&lt;folder&gt; and, if readme != null, &lt;path&gt;/README.txt.
    /// Returns true when something was created (first/reinstalled run).</summary>
    public static bool Ensure(string parent, string folder, out string path, string readme = null)
    {
        path = null;
        bool created = false;
        try
        {
            string p = Path.Combine(parent, folder);
            if (!Directory.Exists(p)) { Directory.CreateDirectory(p); created = true; }
            path = p;
        }
        catch (Exception)
        {
            // Parent isn't writable ("Access to the path ... is denied") — fall back.
            try { path = Path.Combine(Paths.PluginPath, folder); }
            catch { path = folder; }
            try { Directory.CreateDirectory(path); } catch { }
        }
        if (!string.IsNullOrEmpty(readme))
        {
            try
            {
                string r = Path.Combine(path, "README.txt");
                if (!File.Exists(r)) File.WriteAllText(r, readme);
            }
            catch { }
        }
        return created;
    }
}
