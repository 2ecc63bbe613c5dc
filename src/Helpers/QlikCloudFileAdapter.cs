/*
 * Reads and writes the cloud parts of a project folder: data connections and extensions. Each
 * lives in its own subfolder with a serialized description file, and extensions also have a zip.
 * Create normalizes the project path to backslashes with a trailing one, which the string
 * concatenations for the Extensions folder depend on. Loaded extensions keep their zip open as a
 * FileStream for the caller. Saving copies each extension's stream into a new zip and then closes
 * that stream.
 */
using QopsModule.Helpers.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace QopsModule.Helpers
{
    public class QlikCloudFileAdapter : LegacyFileAdapter
    {

        private readonly QopsConfig _config;
        public static QlikCloudFileAdapter Create(string prjPath, Logger logger, QopsConfig config)
        {

            // For example, "C:/proj" becomes "C:\proj\", so a folder name such as "Extensions\"
            // can be appended directly.
            prjPath = prjPath.Replace("/","\\");
            if (!prjPath.EndsWith("\\"))
            {
                prjPath += "\\";
            }


            return new QlikCloudFileAdapter(prjPath, logger, config);
        }
        /// <summary>
        /// Each direct subfolder of DataConnections should hold a file with the serializer's
        /// extension, and only the first match is read as JSON. Folders without one are noted and
        /// skipped. A read or parse error is logged for that folder only, so one bad connection
        /// does not stop the rest. A missing DataConnections folder gives an empty list.
        /// </summary>
        public virtual IEnumerable<QlikSaasDataConnection> LoadDataConnections()
        {
            var dataconnectionsPath = _rootPath.Cd("DataConnections");
            var connections = new List<QlikSaasDataConnection>();
            if (!Directory.Exists(dataconnectionsPath)) return connections;
            var connectionFolders = Directory.GetDirectories(dataconnectionsPath, "*", SearchOption.TopDirectoryOnly);

            foreach (var folder in connectionFolders)
            {
                try
                {
                    var cnnFile = Directory
                        .GetFiles(folder, "*" + SerializationService.FileExtension, SearchOption.TopDirectoryOnly)
                        .FirstOrDefault();

                    if (cnnFile == null)
                    {
                        Logger.LogInformation("Missing data connection file: " + folder);
                        continue;
                    }

                    var connection = Newtonsoft.Json.JsonConvert.DeserializeObject<QlikSaasDataConnection>(File.ReadAllText(cnnFile));
                    connections.Add(connection);
                }
                catch (Exception e)
                {
                    Logger.LogError("Can't read data connection file in " + folder + ": " + e.Message);
                    Logger.LogDebug(e);
                }
            }

            return connections;
        }

        /// <summary>
        /// Loads only descriptions whose qopsExtensionType is QopsCloud, each with a read-only
        /// stream on &lt;Name&gt;.zip in the same folder; the caller must close these streams. A
        /// missing description file is logged and skipped. A missing zip throws from the FileStream
        /// constructor and is not caught here.
        /// </summary>
        public override IEnumerable<QopsExtension> LoadExtensions(bool workWithApp, string server)
        {
            var extnPath = _rootPath + @"Extensions\";
            var extensions = new List<QlikSaasExtensionWithFile>();
            if (Directory.Exists(extnPath))
            {
                var directories = Directory.GetDirectories(extnPath, "*", SearchOption.TopDirectoryOnly);

                foreach (var directory in directories)
                {
                    var ext = "*" + SerializationService.FileExtension;
                    var extFile = Directory.GetFiles(directory, ext, SearchOption.TopDirectoryOnly)
                        .FirstOrDefault();

                    if (extFile == null)
                    {
                        Logger.LogInformation("Missing extension file: " + directory);
                        continue;
                    }

                    var extension = Newtonsoft.Json.JsonConvert.DeserializeObject<QopsExtension>(File.ReadAllText(extFile));
                    if (extension.qopsExtensionType == "QopsCloud")
                    {

                        var saasExtension = extension as QlikSaasExtension;
                        var zipPath = System.IO.Path.Combine(directory, extension.Name + ".zip");


                        var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                        extensions.Add(new QlikSaasExtensionWithFile
                        {
                            Extension = saasExtension,
                            File = fs,
                        });
                    }
                }
            }

            return extensions;
        }

        /// <summary>
        /// Every item must be a QlikSaasExtensionWithFile. For each one it writes the JSON
        /// description to &lt;Name&gt;/&lt;Name&gt;&lt;ext&gt; and the stream's whole content to
        /// &lt;Name&gt;/&lt;Name&gt;.zip, overwriting both. It then closes the stream, so the same
        /// objects cannot be saved again. One Done result is added per extension.
        /// </summary>
        public override List<ExtensionResult> SaveExtensions(IEnumerable<QopsExtension> extensions, bool workWithApp, string server, HookHelper hookHelper = null)
        {
            var extnPath = _rootPath + @"Extensions\";
            Directory.CreateDirectory(extnPath);
            var extResults = new List<ExtensionResult>();
            foreach (var extension in extensions)
            {
                var saasExtension = extension as QlikSaasExtensionWithFile;

                var extnDirPath = Path.Combine(extnPath, saasExtension.Name);
                Directory.CreateDirectory(extnDirPath);

                var extnFilePath = Path.Combine(extnDirPath, saasExtension.Name + SerializationService.FileExtension);
                File.WriteAllText(extnFilePath, global::Newtonsoft.Json.JsonConvert.SerializeObject(saasExtension.Extension));


                var zipPath = System.IO.Path.Combine(extnDirPath, saasExtension.Name + ".zip");
                using (FileStream fs = File.Open(zipPath, FileMode.Create))
                {
                    // Rewinding copies the whole zip even if the stream was already read; this
                    // requires a seekable stream.
                    saasExtension.File.Seek(0, SeekOrigin.Begin);
                    saasExtension.File.CopyTo(fs);
                };

                saasExtension.File.Flush();
                saasExtension.File.Close();
                extResults.Add(saasExtension.GetActionResult("Done"));
            }

            return extResults;
        }

        /// <summary>
        /// Protected so that instances come from Create, which normalizes the path first. The
        /// config also builds the serializer whose file extension the loaders search for.
        /// </summary>
        protected QlikCloudFileAdapter(string rootPath, Logger logger, QopsConfig config) : base(rootPath, logger, new QopsModule.Helpers.Serialization.SerializationService(config))
        {
            _config = config;
        }


    }
}
