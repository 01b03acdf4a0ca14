/*
 * Builds the viewer's per-user folder paths under local application data, creating each directory
 * whenever its getter is read so callers always get a path that exists.
 */
using System;
using System.IO;

namespace JraVanRaceCardViewer.Infrastructure;

public static class AppPaths
{
    public static string Root
    {
        get
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JraVanRaceCardViewer");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string Definitions
    {
        get
        {
            // Reading Root here also creates the parent folder first.
            string path = Path.Combine(Root, "definitions");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
