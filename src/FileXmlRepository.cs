/*
 * Stores data protection key XML as one AES-encrypted file per key, in a dp-keys folder under the
 * configured data directory. StoreElement checks the friendly name, creates the folder and writes
 * the encrypted bytes. GetAllElements reads each top-level .xml file back through ReadFileElement
 * and ReadXElement, and skips any file that fails to decrypt. Both paths depend on XmlAesCrypto
 * having been given a key and IV beforehand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

internal class FileXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly ILogger _logger;

    public FileXmlRepository(
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        ILoggerFactory loggerFactory)
    {
        _appSettingsSnapshot = appSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    /// <summary>
    /// Returns an empty array when the folder does not exist yet. Files that fail to decrypt come
    /// back as null and are filtered out, so the result holds only readable keys.
    /// </summary>
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        DirectoryInfo directoryInfo = GetDirectoryInfo();
        if (!directoryInfo.Exists)
            return [];

        return directoryInfo
            .EnumerateFileSystemInfos(@"*.xml", SearchOption.TopDirectoryOnly)
            .Select(ReadFileElement)
            .Where(static element => element != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        // The name becomes the file name, so it must be non-empty and hold only letters, digits,
        // '-', '_' or '.'. For example, 'key-1a2b' is written as 'key-1a2b.xml', while 'a/b'
        // throws.
        if (string.IsNullOrEmpty(friendlyName) ||
            !friendlyName.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' or '.'))
        {
            throw new InvalidOperationException(
                $"{nameof(friendlyName)} is '{friendlyName}' which is null or not of the expected format '^[0-9A-Za-z\\-_\\.]+$'");
        }

        DirectoryInfo directoryInfo = GetDirectoryInfo();
        // Create does nothing when the folder already exists, so the first store also creates the
        // folder.
        directoryInfo.Create();

        string filename = Path.Combine(directoryInfo.FullName, $"{friendlyName}.xml");
        _logger.LogInformation($"Writting server keys: {friendlyName} {filename}");

        // WriteAllBytes replaces any existing file that has the same name.
        File.WriteAllBytes(filename, XmlAesCrypto.Encrypt(element));
    }

    private XElement? ReadXElement(string file)
    {
        XElement? xElement = null;
        try
        {
            xElement = XmlAesCrypto.Decrypt(File.ReadAllBytes(file));
        }
        catch (Exception ex)
        {
            // So if the file is corrupted or no longer has the key
            // 1. Log error
            // 2. Delete the file

            _logger.LogError(ex, "Could not decrypt {filePath}. Deleting file.", file);
            File.Delete(file);
        }

        // Stays null after a failed read, which lets GetAllElements drop the file.
        return xElement;
    }

    /// <summary>
    /// The path is rebuilt on each call from the settings snapshot's DataDir.
    /// </summary>
    private DirectoryInfo GetDirectoryInfo()
    {
        return new DirectoryInfo(Path.Combine(
            _appSettingsSnapshot.DataDir(),
            "dp-keys"));
    }

    private XElement? ReadFileElement(FileSystemInfo fileInfo)
    {
        return ReadXElement(fileInfo.FullName);
    }
}
