/*
 * Reads and writes the Eggplant defaults property list at one path, caching the parsed
 * NSDictionary in content and reparsing whenever the dirty flag is set. The flag starts true and
 * is set by the optional file watcher on any change in the directory and by every write through
 * the Content setter, so a read after a write returns what is on disk. Connection edits fetch the
 * array with GetConnections, change it in place, put it back under its key and assign the whole
 * dictionary to Content, which serialises it to XML and overwrites the file. The other properties
 * read single settings, falling back to fixed values when the file is absent.
 */
using Claunia.PropertyList;
using Kaponata.iOS;
using System.Text;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Keysight.Gateways.EggplantDefaults
{
    public class EggplantDefaultsReader : IDisposable
    {
        /// <summary>
        /// Full path of the plist; its directory is created on demand and watched.
        /// </summary>
        private readonly string path;
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        /// <summary>
        /// True forces the next Content read to reparse the file; starting true makes the first
        /// read always load it.
        /// </summary>
        private bool dirty = true;
        private readonly IFileSystemWatcher? watcher;
        /// <summary>
        /// Last parsed dictionary, or null when the file was missing at the last read.
        /// </summary>
        private NSDictionary? content;

        public bool UseOSCredentialStore
        {
            get
            {
                // False both without a file and without StorePasswordsSecurely, since false is the
                // fallback handed to GetBoolean.
                return this.Content?.GetBoolean("StorePasswordsSecurely", false) ?? false;
            }
        }

        public NSArray? GetConnections(string key)
        {
            var content = this.Content;
            // Null covers no file, an absent key and a value that is not an array; otherwise the
            // array inside the cached dictionary is returned, so changing it changes the cache
            // until the next reparse.
            if (content == null || !content.ContainsKey(key) || content.Get(key) is not NSArray)
            {
                return null;
            }
            else
            {
                return (NSArray)content.Get(key)!;
            }
        }

        public void SaveConnection(string key, NSDictionary connection)
        {
            ArgumentNullException.ThrowIfNull(connection);

            // Creates the directory and an empty file first, so Content is non-null below.
            this.EnsureDefaultsExist();

            var connections = this.GetConnections(key);
            if (connections == null)
            {
                // A missing or non-array entry starts a new list; assigning it under the key below
                // replaces any non-array value.
                connections = new NSArray();
            }

            connections.Add(connection);

            var defaults = this.Content!;
            // Reassignment is needed because a new array is not yet in the dictionary; the setter
            // then rewrites the whole file.
            defaults[key] = connections;
            this.Content = defaults;
        }

        public void UpdateConnection(string key, string connectionId, NSDictionary connection)
        {
            ArgumentNullException.ThrowIfNull(connection);

            this.EnsureDefaultsExist();

            var connections = this.GetConnections(key);

            // Matches the connectionID string ordinally and takes the first match; a missing key
            // gives null and so also ends in the exception below.
            var existingConnection = connections?.Cast<NSDictionary>().FirstOrDefault(c => string.Equals(c.GetString("connectionID"), connectionId));

            if (existingConnection == null)
            {
                logger.LogWarning($"Connection with id:{connectionId} not found in Eggplant defaults file.");
                throw new Service.NotFoundException("Connection not found in Eggplant defaults file");
            }

            // The replacement is appended, so the updated entry moves to the end of the list.
            connections!.Remove(existingConnection);
            connections.Add(connection);

            var defaults = this.Content!;
            defaults[key] = connections;
            this.Content = defaults;
        }

        public NSDictionary? DeleteConnection(string key, string connectionId)
        {
            ArgumentNullException.ThrowIfNull(connectionId);

            this.EnsureDefaultsExist();

            var connections = this.GetConnections(key);

            var existingConnection = connections?.Cast<NSDictionary>().FirstOrDefault(c => string.Equals(c.GetString("connectionID"), connectionId));

            // Unlike UpdateConnection, an unknown id returns null instead of throwing, and the
            // file is not rewritten.
            if (existingConnection == null)
            {
                return null;
            }

            connections!.Remove(existingConnection);

            var defaults = this.Content!;
            defaults[key] = connections;
            this.Content = defaults;
            // A non-null result means the entry was removed and the file was rewritten.
            return existingConnection;
        }

        public void EnsureDefaultsExist()
        {
            // Only when the file could not be read, so an existing file is never replaced here.
            if (this.Content == null)
            {
                this.fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
                // Setting Content writes an empty plist to disk.
                this.Content = new NSDictionary();
            }
        }

        public EggplantDefaultsReader([NotNull] EggplantEnvironment eggplantEnvironment, IFileSystem fileSystem, ILogger<EggplantDefaultsReader> logger, bool useWatcher = true)
            : this(eggplantEnvironment.EggplantDefaultsFilePath(), fileSystem, logger, useWatcher)
        {
        }

        internal EggplantDefaultsReader(string path, IFileSystem fileSystem, ILogger<EggplantDefaultsReader> logger, bool useWatcher = true)
        {
            this.path = path ?? throw new ArgumentNullException(nameof(path));
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Without a watcher only writes set dirty, so outside edits are not seen while a
            // dictionary is cached.
            if (useWatcher && !string.IsNullOrEmpty(this.path))
            {
                this.watcher = this.CreateWatcher();
                // Every watcher event just marks the cache stale; parsing happens lazily on the
                // next Content read.
                this.watcher.Changed += (sender, e) => this.dirty = true;
                this.watcher.Created += (sender, e) => this.dirty = true;
                this.watcher.Deleted += (sender, e) => this.dirty = true;
                this.watcher.Renamed += (sender, e) => this.dirty = true;
                this.watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Protected constructor needed to Mock this class for testing where we don't need certain methods.
        /// </summary>
        protected EggplantDefaultsReader() { }

        public NSDictionary? Content
        {
            get
            {
                if (this.dirty || this.content == null)
                {
                    // Cleared before reading, so a watcher event during the parse marks the new
                    // value stale again.
                    this.dirty = false;
                    if (!this.fileSystem.File.Exists(this.path))
                    {
                        this.logger.LogError("Eggplant defaults file not found");
                        // Caching null leaves content null, so the next read checks the file again
                        // even with dirty false.
                        this.content = null;
                        return null;
                    }

                    NSDictionary value;
                    using (var fs = this.fileSystem.FileStream.New(this.path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        // The cast throws if the root of the plist is not a dictionary.
                        value = (NSDictionary)PropertyListParser.Parse(fs);
                    }
                    this.content = value;
                    return value;
                }

                return this.content;
            }
            set
            {
                try
                {
                    // A null value throws here and is then logged and rethrown by the catch below.
                    ArgumentNullException.ThrowIfNull(value);

                    string xml = value.ToXmlPropertyList();

                    string tidyXml = xml.Replace("\t", "    ");

                    // CDATA sections are replaced by their escaped text, e.g. "<![CDATA[a<b]]>"
                    // becomes "a&lt;b".
                    tidyXml = this.RemoveCDataSections(tidyXml);

                    this.fileSystem.File.WriteAllText(this.path, tidyXml);
                    // Marks the cache stale so the next read parses the written file instead of
                    // returning the object just assigned.
                    this.dirty = true;
                }
                catch (Exception x)
                {
                    this.logger.LogError(x, "Could not write the plist.");
                    throw;
                }
            }
        }

        public string? LogLevel
        {
            get
            {
                return this.Content?.GetString("LogLevel");
            }
        }

        public IFileSystemWatcher CreateWatcher()
        {
            var directory = Path.GetDirectoryName(path);
            this.fileSystem.FileSystemWatcher.New();

            // A watcher needs an existing directory, so it is created first.
            if (!this.fileSystem.Directory.Exists(directory))
            {
                this.fileSystem.Directory.CreateDirectory(directory);
            }

            // The filter is the fixed name Eggplant.plist, not the file name taken from path.
            return this.fileSystem.FileSystemWatcher.New(directory, "Eggplant.plist");
        }

        public string RemoveCDataSections(string xml)
        {
            // The lazy pattern without single-line mode replaces each CDATA section on its own and
            // leaves one that spans a line break unchanged; SecurityElement.Escape escapes
            // ampersands, angle brackets and both kinds of quote.
            return System.Text.RegularExpressions.Regex.Replace(
                xml,
                @"<!\[CDATA\[(.*?)\]\]>",
                match => SecurityElement.Escape(match.Groups[1].Value));
        }

        public void Dispose()
        {
            // Only the watcher holds a resource; the cached dictionary needs no cleanup.
            this.watcher?.Dispose();
        }

        #region EULA and Privacy Statements

        public NSDictionary? EulaAgreementAgreedInfo
        {
            get
            {
                // The explicit cast throws if kEulaAgreementAgreedInfo holds something other than
                // a dictionary.
                return (NSDictionary?)this.Content?.Get("kEulaAgreementAgreedInfo");
            }
        }

        // This should be virtual for testing
        virtual public bool IsEulaAgreementAgreed
        {
            get
            {
                var eulaAgreementAgreedInfo = this.EulaAgreementAgreedInfo;
                if (eulaAgreementAgreedInfo == null)
                {
                    return false;
                }
                else
                {
                    // Agreed only when the info dictionary exists and its agreed entry is true; an
                    // absent entry counts as not agreed.
                    return eulaAgreementAgreedInfo.GetBoolean("agreed", false) == true;
                }
            }
        }

        virtual public bool SuppressTransmissionInstallationDetails
        {
            get
            {
                // Unlike the agreement flags, this yields true both without a file and without the
                // key.
                var content = this.Content;
                if (content == null)
                {
                    // return true by default
                    return true;
                }
                else
                {
                    var result = content.GetBoolean("SuppressTransmissionInstallationDetails", true);
                    return result == true;
                }
            }
        }

        public NSDictionary? PrivacyAgreementAgreedInfo
        {
            get
            {
                // The explicit cast throws if kPrivacyAgreementAgreedInfo holds something other
                // than a dictionary.
                return (NSDictionary?)this.Content?.Get("kPrivacyAgreementAgreedInfo");
            }
        }

        // This should be virtual for testing
        virtual public bool IsPrivacyAgreementAgreed
        {
            get
            {
                var privacyAgreementAgreedInfo = this.PrivacyAgreementAgreedInfo;
                if (privacyAgreementAgreedInfo == null)
                {
                    return false;
                }
                else
                {
                    return privacyAgreementAgreedInfo.GetBoolean("agreed", false) == true;
                }
            }
        }
        #endregion
    }
}
