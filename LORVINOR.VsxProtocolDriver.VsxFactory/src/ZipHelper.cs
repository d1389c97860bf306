/*
 * Wraps System.IO.Compression for creating, listing, reading, extracting and updating ZIP files
 * given by path. Every method opens and disposes its own FileStream and ZipArchive. There is no
 * shared state, and calls may come in any order as long as the archive exists for the methods that
 * open it with FileMode.Open.
 */
using System.IO.Compression;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

internal static class ZipHelper
{
    public static void CreateZip(string zipPath)
    {
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // Disposing the empty archive writes a valid ZIP with no entries in place of any file
        // deleted above.
        using (FileStream fs = new FileStream(zipPath, FileMode.Create))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create)) { }
    }

    public static void AddFileToZip(string zipPath, string filePath, string entryName = null)
    {
        using (FileStream fs = new FileStream(zipPath, FileMode.OpenOrCreate))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Update))
        {
            // Update mode does not replace an entry of the same name, so adding a file twice
            // leaves two entries; AddBytesToZip deletes the old entry first instead.
            string name = entryName ?? Path.GetFileName(filePath);
            archive.CreateEntryFromFile(filePath, name);
        }
    }

    public static List<string> ListEntries(string zipPath)
    {
        using (FileStream fs = new FileStream(zipPath, FileMode.Open))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
        {
            // FullName keeps folder paths inside the archive, such as "fw/app.bin".
            return archive.Entries.Select(entry => entry.FullName).ToList();
        }
    }

    public static void ExtractFile(string zipPath, string entryName, string outputPath)
    {
        using (FileStream fs = new FileStream(zipPath, FileMode.Open))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
        {
            var entry = archive.GetEntry(entryName);
            if (entry == null)
                throw new FileNotFoundException($"Datei '{entryName}' nicht im Archiv gefunden.");

            // An existing file at outputPath is overwritten.
            entry.ExtractToFile(outputPath, overwrite: true);
        }
    }

    public static void ExtractAll(string zipPath, string destinationFolder)
    {
        ZipFile.ExtractToDirectory(zipPath, destinationFolder, overwriteFiles: true);
    }

    public static byte[] ReadFileFromZipAsBytes(string zipPath, string entryName)
    {
        using (FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
        {
            var entry = archive.GetEntry(entryName);
            if (entry == null)
                throw new FileNotFoundException($"Eintrag '{entryName}' nicht im ZIP-Archiv gefunden.");

            using (Stream entryStream = entry.Open())
            using (MemoryStream ms = new MemoryStream())
            {
                entryStream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    public static void AddBytesToZip(string zipPath, string entryName, byte[] data)
    {
        using (FileStream fs = new FileStream(zipPath, FileMode.OpenOrCreate))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Update))
        {
            // Deleting first turns this into a replace rather than an add, leaving a single entry
            // under that name.
            var existing = archive.GetEntry(entryName);
            existing?.Delete();
            var entry = archive.CreateEntry(entryName);
            using (Stream entryStream = entry.Open())
            {
                entryStream.Write(data, 0, data.Length);
            }
        }
    }
}
