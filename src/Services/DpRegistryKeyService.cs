/*
 * Moves ASP.NET Core Data Protection keys between the registry-backed key repository and a folder
 * of XML files. Export reads each key element from the default registry key, decrypts any
 * DPAPI-protected secret in place and writes each key to its own file. Import goes the other way:
 * it reads every file, encrypts a plain master key with DPAPI and wraps it, then stores the
 * document in the registry. The logger factory is the only shared state.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.Logging;

namespace FENVOZO.Services
{
    public class DpRegistryKeyService
    {
        /// <summary>
        /// Handed to every repository and encryptor that Export and Import create.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="loggerFactory"></param>
        public DpRegistryKeyService(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Export saved DP registry key to the path
        /// </summary>
        /// <param name="path">The path to save</param>
        /// <returns></returns>
        public async Task Export(string path)
        {
            if (Directory.Exists(path))
            {
                // The folder is emptied so the export holds only current registry keys and
                // File.OpenWrite never writes over a longer older file.
                Directory.Delete(path, true);
            }

            Directory.CreateDirectory(path);
            var repository = new RegistryXmlRepository(RegistryXmlRepository.DefaultRegistryKey, _loggerFactory);
            var decryptor = new DpapiXmlDecryptor();
            foreach (var xElement in repository.GetAllElements())
            {
                // local-name() matches the secret element whatever its XML namespace is.
                var element = xElement.XPathSelectElement("descriptor/descriptor/*[local-name()='encryptedSecret']");
                var encryptedKey = element?.Element("encryptedKey");
                // Keys whose secret has no encryptedKey child are saved unchanged.
                if (encryptedKey != null)
                {
                    // Decrypt
                    var decrypted = decryptor.Decrypt(encryptedKey);

                    // Replace inplace
                    element.ReplaceWith(decrypted);
                }

                // Save to file
                var guid = xElement.Attribute("id").Value;
                // The key's id attribute names the file, so an id of abc gives key-abc.xml.
                await using var stream = File.OpenWrite(Path.Combine(path, "key-" + guid + ".xml"));
                await xElement.SaveAsync(stream, SaveOptions.None, default);
            }
        }

        /// <summary>
        /// Import from the path to the system.
        /// </summary>
        /// <param name="path">The path contains the DP xml files</param>
        public async Task Import(string path)
        {
            var directoryInfo = new DirectoryInfo(path);
            var repository = new RegistryXmlRepository(RegistryXmlRepository.DefaultRegistryKey, _loggerFactory);
            // The false argument asks DPAPI to protect for the current user rather than the whole
            // machine.
            var encryptor = new DpapiXmlEncryptor(false, _loggerFactory);
            // Every file in the folder is read, and its name without extension becomes the
            // registry entry name, so key-abc.xml is stored as key-abc.
            foreach (var file in directoryInfo.EnumerateFiles())
            {
                await using var stream = file.OpenRead();
                var document = await XDocument.LoadAsync(stream, LoadOptions.None, default);

                // Find master key
                var element = document.Root.XPathSelectElement("descriptor/descriptor/*[local-name()='masterKey']");
                if (element != null)
                {
                    // Encrypt element
                    var encrypted = encryptor.Encrypt(element);

                    // Wrap
                    var wrapper = XElement.Parse("<encryptedSecret decryptorType=\"Microsoft.AspNetCore.DataProtection.XmlEncryption.DpapiXmlDecryptor, Microsoft.AspNetCore.DataProtection, Version=5.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60\" xmlns=\"http://schemas.asp.net/2015/03/dataProtection\"></encryptedSecret>");
                    wrapper.Add(encrypted.EncryptedElement);
                    // The wrapper takes the master key's place, giving the same layout that Export
                    // looks for.
                    element.ReplaceWith(wrapper);
                }

                // Store
                repository.StoreElement(document.Root, Path.GetFileNameWithoutExtension(file.Name));
            }
        }
    }
}
