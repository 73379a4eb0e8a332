using System.IO;
using Ionic.Zip;

namespace BRAVOVIA.SERVICE.MultipleInstanceService
{
    public static class ZipFileExtensions
    {
        /// <summary>
        /// Thêm entry từ stream vào thư mục directoryPathInArchive ("" là thư mục gốc)
        /// </summary>
        public static ZipEntry AddEntry(this ZipFile zip, string entryName, string directoryPathInArchive, Stream stream)
        {
            // Trailing slashes are trimmed: "docs/" or "docs" with "a.xml" both give "docs/a.xml".
            // Null or empty puts the entry at the root.
            string path = string.IsNullOrEmpty(directoryPathInArchive) ? entryName : directoryPathInArchive.TrimEnd('/') + "/" + entryName;
            return zip.AddEntry(path, stream);
        }
    }
}
