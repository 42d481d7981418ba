/*
 * Loads the list of known archive filenames and indexes them by the hash that GetHash computes, so
 * Obb can turn hash-named entries back into paths. It reads data/main.list beside the entry
 * assembly when that file exists, and otherwise the embedded resource FFVI.main.list.
 */
using FFVI.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FFVI
{
    public static class FilenameList
    {
        #region Constants

        const string FileListDir = "data";
        const string FileListFile = "main.list";

        #endregion

        // Returns a mapping from hash code to string
        public static Dictionary<uint, string> ReadFilenamesList()
        {
            Dictionary<uint, string> entries = new Dictionary<uint, string>();

            // determine the .list path
            string entryAssemblyLocation = Assembly.GetEntryAssembly().Location;
            string entryAssemblyDirectory = Path.GetDirectoryName(entryAssemblyLocation);
            // Without an entry assembly directory an empty map is returned, and every entry keeps
            // a hex name.
            if (entryAssemblyDirectory == null)
                return entries;

            string fileListDir = Path.Combine(entryAssemblyDirectory, FileListDir);
            bool shouldLoadFromResource = false;
            if (!Directory.Exists(fileListDir))
                shouldLoadFromResource = true;

            string fileListPath = Path.Combine(fileListDir, FileListFile);
            if (!File.Exists(fileListPath))
                shouldLoadFromResource = true;

            StreamReader reader = null; 
            // Falls back to the resource when either the folder or the file is missing.
            if (!shouldLoadFromResource)
                reader = new StreamReader(fileListPath);
            else
            {
                // Try to load it from the embedded resource
                const string resourceName = "FFVI.main.list";

                var mapStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

                reader = new StreamReader(mapStream);
            }


            using (reader)
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    uint hash = line.GetHash();
                    // A repeated line is tolerated, but two different lines with the same hash
                    // throw; inside the Obb constructor that exception marks the archive invalid.
                    if (entries.ContainsKey(hash) && entries[hash] != line)
                        throw new Exception("Duplicate entry in .list file \"" + fileListPath + "\"");
                    entries[hash] = line;
                }
            }
            return entries;
        }
    }
}
