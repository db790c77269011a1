using System;
using System.Collections.Generic;
using System.IO;

namespace TelneNo
{
    public static class ProjectResolver
    {
        // Common sub-folder names used under the top-level project folder.
        // If a file sits in one of these, the top-level project is one directory up.
        private static readonly HashSet<string> SubFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "parts", "drawings", "assemblies", "subassemblies",
            "components", "library", "standards", "references",
            "fixtures", "stock"
        };

        /// <summary>
        /// Maps a document path to a project key and display name, for example a file under
        /// "Jobs\Pump\parts" groups as ("Jobs\Pump", "Pump").
        /// </summary>
        public static (string grouping, string name) FromFileId(string fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId))
                return ("(unsaved)", "Unsaved");

            if (fileId.StartsWith("unsaved:", StringComparison.OrdinalIgnoreCase))
                return ("(unsaved)", "Unsaved");

            try
            {
                // A bare file name has no directory, so it falls into a shared root group.
                var folder = Path.GetDirectoryName(fileId);
                if (string.IsNullOrEmpty(folder))
                    return ("(root)", "Root Files");

                var leaf = Path.GetFileName(folder);
                // A drive root such as "C:\" has no leaf name, so the root path serves as both key
                // and name.
                if (string.IsNullOrEmpty(leaf))
                    return (folder, folder);  // drive root

                // 1) If the leaf is a known sub-folder, the project is one level up.
                if (SubFolderNames.Contains(leaf))
                {
                    // If there is no usable parent, the code falls through and groups by the
                    // sub-folder itself.
                    var parent = Path.GetDirectoryName(folder);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        var parentLeaf = Path.GetFileName(parent);
                        if (!string.IsNullOrEmpty(parentLeaf))
                            return (parent, parentLeaf);
                    }
                }

                // 2) Otherwise, group by the leaf folder.
                return (folder, leaf);
            }
            catch
            {
                // Path methods throw on illegal path characters; such ids group as unknown rather
                // than failing the report.
                return ("(unknown)", "Unknown");
            }
        }
    }
}
