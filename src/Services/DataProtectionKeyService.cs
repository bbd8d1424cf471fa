/*
 * Moves ASP.NET Core data protection keys between machines. Export reads every key element from
 * the default repository, replaces each DPAPI-encrypted master key with its decrypted form and
 * writes one XML file per key. Import reads such files, re-encrypts each master key with DPAPI for
 * the current user and stores the elements back. Both locate the repository the same way, so on
 * one machine they act on the same store.
 */
using FENVOZO.Analyzers;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;
using System.Xml.XPath;

namespace FENVOZO.Services;

[DiGenerate]
public class DataProtectionKeyService(ILoggerFactory loggerFactory) {
    public async Task Export(string path) {

        if (Directory.Exists(path)) {
            // Clearing the folder first keeps files from an earlier export out of the result.
            Directory.Delete(path, true);
        }

        Directory.CreateDirectory(path);

        var repository = FindRepository();
        var decryptor = new DpapiXmlDecryptor();

        foreach (var element in repository.GetAllElements()) {

            // local-name() matches the element whatever its XML namespace; keys without an
            // encrypted secret are written unchanged.
            var masterKey = element.XPathSelectElement("descriptor/descriptor/*[local-name()='encryptedSecret']");
            var encryptedKey = masterKey?.Element("encryptedKey");

            if (masterKey != null && encryptedKey != null) {
                var decryptedElement = decryptor.Decrypt(encryptedKey);
                masterKey.ReplaceWith(decryptedElement);
            }

            var id = element.Attribute("id")?.Value;

            // The file name comes from the key's id attribute, e.g. id abc gives key-abc.xml.
            await using var stream = File.OpenWrite(Path.Combine(path, $"key-{id}.xml"));
            await element.SaveAsync(stream, SaveOptions.None, CancellationToken.None);
        }
    }

    public async Task Import(string path) {

        var directory = new DirectoryInfo(path);
        var repository = FindRepository();
        var encryptor = new DpapiXmlEncryptor(false, loggerFactory);

        foreach (var file in directory.EnumerateFiles()) {

            await using var stream = file.OpenRead();
            var xml = await XDocument.LoadAsync(stream, LoadOptions.None, CancellationToken.None);
            var masterKey = xml.Root?.XPathSelectElement("descriptor/descriptor/*[local-name()='masterKey']");

            if (masterKey != null) {
                var encryptedKey = encryptor.Encrypt(masterKey);
                // Wraps the DPAPI output in the encryptedSecret element the key format expects,
                // naming DpapiXmlDecryptor so the key can be decrypted when loaded.
                var encryptedXElement = XElement.Parse("<encryptedSecret decryptorType=\"Microsoft.AspNetCore.DataProtection.XmlEncryption.DpapiXmlDecryptor, Microsoft.AspNetCore.DataProtection, Version=5.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60\" xmlns=\"http://schemas.asp.net/2015/03/dataProtection\"></encryptedSecret>");
                encryptedXElement.Add(encryptedKey.EncryptedElement);
                masterKey.ReplaceWith(encryptedXElement);
            }

            if (xml.Root != null) {
                // The file name without extension becomes the stored element's name, so
                // key-abc.xml is stored as key-abc.
                repository.StoreElement(xml.Root, Path.GetFileNameWithoutExtension(file.Name));
            }
        }
    }

    private IXmlRepository FindRepository() {

        // Tries the default file-system key directory first, then the default registry key; with
        // neither available it throws.
        if (FileSystemXmlRepository.DefaultKeyStorageDirectory != null) {
            return new FileSystemXmlRepository(FileSystemXmlRepository.DefaultKeyStorageDirectory, loggerFactory);
        }

        if (RegistryXmlRepository.DefaultRegistryKey != null) {
            return new RegistryXmlRepository(RegistryXmlRepository.DefaultRegistryKey, loggerFactory);
        }

        throw new Exception("Cannot find persistent XML repository for data protection keys");
    }
}
