using System;
using System.IO;
using System.Collections.Specialized;

namespace FileSearch
{
    // CLASS: FilesystemUtils
    // PURPOSE: queries about the filesystem of this computer
    internal class FilesystemUtils
    {
        // FUNCTION: FilesystemUtils.GetFixedLogicalDrives
        // PURPOSE: returns the names of the fixed drives without the trailing separator
        // c:\ -> c:  (under Mono on Linux the root / stays /)
        public static StringCollection GetFixedLogicalDrives()
        {
            StringCollection drives = new StringCollection();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                if (drive.DriveType == DriveType.Fixed)
                    drives.Add(drive.Name.TrimEnd('\\'));
            return drives;
        }
    }
}
