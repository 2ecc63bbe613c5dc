/*
 * Packages an extension for upload: it builds the repository record, the name and properties to
 * send, and a zip of the extension's files. When publish is false, the name becomes "_WIP_" + user
 * + "_" + name, unless LocalProperties supplies one. Matching file paths are then renamed.
 * GetSenseExtension changes reference paths in place, so it changes the paths that GetExtensionZip
 * later writes. GetExtensionZip sets OriginalName and LocalName on each ExtensionStream, so that
 * reading the stream rewrites .wbl and .qext content. It then copies each stream into an entry and
 * disposes it, so the references can be zipped only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using QopsModule.Helpers;

namespace QopsModule
{
    public class QSExtension
    {
        public IEnumerable<ExtensionReference> References { get; set; }
        public QlikSenseExtension Properties { get; set; }
        public QlikSenseExtension LocalProperties { get; set; }

        public QrsExtensionFull ToQrsExtension()
        {
            var ext = Properties.ToQrsExtension();
            // Each reference becomes a Reference that carries its content stream, with its path
            // stored as externalPath.
            ext.references = References.Select(x => new Reference { Content = x.Content, externalPath = x.Path }).ToArray();
            return ext;
        }

        public QlikSenseExtension GetSenseExtension(bool publish, string user)
        {
            // A new object receives Name, Properties and qopsExtensionType, so renaming it below
            // leaves Properties unchanged.
            var properties = new QlikSenseExtension
            {
                Name = Properties.Name,
                Properties = Properties.Properties,
                qopsExtensionType = Properties.qopsExtensionType
            };

            if (!publish)
            {
                if (LocalProperties == null)
                {
                    // For example, with Name "Chart" and no LocalProperties, the local name is
                    // "_WIP_" + the slash-replaced user + "_Chart".
                    properties.Name = "_WIP_" + user.ReplaceSlash() + "_" + Properties.Name;
                }
                else
                {
                    // LocalProperties replaces the copy entirely, so its own Name becomes the
                    // local name.
                    properties = LocalProperties;
                }

                // Only one entry file is renamed: the .html file if one exists, otherwise the .js
                // file. The same choice is made in ExtensionStream when it rewrites a .wbl file.
                var htmlReference = References.FirstOrDefault(x => x.Path.EndsWith(Properties.Name + ".html"));
                var jsReference = References.FirstOrDefault(x => x.Path.EndsWith(Properties.Name + ".js"));

                if (htmlReference != null)
                {
                    // For example, with local name "_WIP_u_Chart", a path ending
                    // "Chart/Chart.html" becomes "Chart/_WIP_u_Chart.html". Replace changes every
                    // match in the path, including folder names that end with the same text.
                    htmlReference.Path = htmlReference.Path.Replace(Properties.Name + ".html", properties.Name + ".html");
                }
                else if (jsReference != null)
                {
                    jsReference.Path = jsReference.Path.Replace(Properties.Name + ".js", properties.Name + ".js");
                }
            }

            return properties;
        }

        public byte[] GetExtensionZip(bool publish, string user)
        {

            // This uses the same naming rule as GetSenseExtension, but the result is used only
            // when publish is false.
            var localName = LocalProperties?.Name ?? "_WIP_" + user.ReplaceSlash() + "_" + Properties.Name;

            using (var zipStream = new MemoryStream())
            {
                // leaveOpen is true so zipStream survives the archive's disposal, which writes the
                // central directory that ToArray needs.
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (var reference in References)
                    {
                        // ExtensionStream does not override Dispose, so this using does not
                        // release its inner streams. The call to DisposeAllStreams after the block
                        // does that.
                        using (reference.Content)
                        {
                            if (!publish)
                            {
                                // Once both names are set, the first Read of a .wbl or .qext
                                // stream rewrites its content.
                                reference.Content.OriginalName = Properties.Name;
                                reference.Content.LocalName = localName;
                                if (reference.Path.EndsWith(".qext"))
                                {
                                    reference.Path = reference.Path.Replace(Properties.Name + ".qext", localName + ".qext");
                                }
                            }

                            // The first two path segments are dropped. For example,
                            // "a/Chart/js/main.js" becomes the entry "js/main.js".
                            var path = string.Join("/", reference.Path.Split('/').Skip(2));
                            var zipArchiveEntry = archive.CreateEntry(path);

                            using (var archiveWriter = zipArchiveEntry.Open())
                            {
                                // Before the rewrite, Seek moves the base stream. CopyTo's first
                                // Read then triggers the rewrite, which reads from the start of
                                // OutputStream.
                                reference.Content.Seek(0, SeekOrigin.Begin);
                                reference.Content.CopyTo(archiveWriter);
                            }
                        }
                        reference.Content?.DisposeAllStreams();
                    }
                }
                zipStream.Position = 0;
                // ToArray copies the whole buffer whatever Position is. The archive is already
                // disposed here, so the zip is complete.
                return zipStream.ToArray();
            }
        }

    }
}
