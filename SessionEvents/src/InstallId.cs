/*
 * Reads an install identifier from a file under the user's application data folder, succeeding
 * only when the trimmed contents parse as a GUID.
 */
using System;
using System.IO;

namespace Pelridex.SessionEvents;

public static class InstallId
{
    private const string CompanyDir = "Meltelix";
    private const string AppDir     = "Pelridex";
    private const string Filename   = "installId.txt";

    public static bool TryGet(out string? id)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            CompanyDir, AppDir, Filename);

        return TryGetFromPath(path, out id);
    }

    private static bool TryGetFromPath(string path, out string? id)
    {
        // Set first so every false result, including a caught exception, leaves id null.
        id = null;
        try
        {
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path).Trim();
                // The trimmed text is returned as read, not reformatted, so its casing and any
                // braces are kept.
                if (Guid.TryParse(text, out _))
                {
                    id = text;
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }
}
