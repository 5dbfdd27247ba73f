using System;
using System.Linq;

namespace Deadline.StorageDB
{
    /// <summary>
    /// The repository's top folders that clients may write files into.
    /// </summary>
    public static class StorageFolders
    {
        public static string s_jobsFolder = "jobs";
        public static string s_jobsArchivedFolder = "jobsArchived";

        public static bool IsUploadAllowed( string topFolder )
        {
            return new[] { s_jobsFolder, s_jobsArchivedFolder }.Contains( topFolder, StringComparer.OrdinalIgnoreCase );
        }
    }
}
