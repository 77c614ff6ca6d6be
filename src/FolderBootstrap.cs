/*
 * Makes sure a folder exists, first under the given parent, then under the plugin directory, and
 * last as a bare relative name. Failures go to the callback rather than being thrown, so a path is
 * always handed back.
 */
using System;
using System.IO;

// Creates a folder if it is missing and optionally drops a README.txt into it.
// Files that already exist are never overwritten.
public static class FolderBootstrap
{
    // parent    : where the folder is created
    // folder    : its name
    // readme    : if non-null, what to put in a README.txt dropped in the folder
    // onError   : reports a problem, detail included, so it ends up in the log
    //
    // Returns the folder's path and whether it was just created.
    public static bool Ensure(string parent, string folder,
                              out string path, string readme = null,
                              Action<string> onError = null)
    {
        path = null;
        // Set only when the first attempt creates the folder, so the result is false both when the
        // folder already existed and whenever the fallback ran.
        bool created = false;
        string target = null;
        try
        {
            // If Combine throws, target stays null and the message below shows empty quotes.
            target = Path.Combine(parent, folder);
            if (!Directory.Exists(target))
            {
                Directory.CreateDirectory(target);
                created = true;
            }
            path = target;
        }
        catch (Exception e)
        {
            if (onError != null)
            {
                onError("FolderBootstrap: failed to create '" + target + "': " + e.Message);
            }
            // fall back to a folder under BepInEx\plugins
            try
            {
                // path is assigned before creation is tried, so the caller still gets this path
                // even if the create below fails.
                path = Path.Combine(BepInEx.Paths.PluginPath, folder);
            }
            catch (Exception e2)
            {
                if (onError != null)
                {
                    onError("FolderBootstrap: plugin-path fallback failed: " + e2.Message);
                }
                // Last resort: a path relative to the process's working directory.
                path = folder;
            }
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception e3)
            {
                if (onError != null)
                {
                    onError("FolderBootstrap: fallback create failed: " + e3.Message);
                }
            }
        }

        if (!string.IsNullOrEmpty(readme))
        {
            try
            {
                string file = Path.Combine(path, "README.txt");
                // Checking first keeps any existing README, and a failure here leaves the return
                // value unchanged.
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, readme);
                }
            }
            catch (Exception e)
            {
                if (onError != null)
                {
                    onError("FolderBootstrap: could not write README: " + e.Message);
                }
            }
        }
        return created;
    }
}
