/*
 * Wraps an extension file's stream so that it can rename the extension inside the file on the fly.
 * ExtensionReference pairs each stream with its repository path. The private Changed flag decides
 * whether CanRead, CanSeek, Position and Seek use the base stream or OutputStream. Read, or Length
 * through Read, sets the flag. It changes only when both names are non-empty and the file type is
 * ".wbl" or ".qext". Otherwise every call passes straight to the base stream. Write, Flush,
 * SetLength and CanWrite always go to the base stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace QopsModule
{
    public class ExtensionReference
    {
        public ExtensionStream Content { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// Wrapper stream that, for .wbl and .qext files, rewrites references from OriginalName to
    /// LocalName the first time it is read. From then on it reports and positions the rewritten
    /// copy, since reading has disposed the base stream.
    /// </summary>
    public class ExtensionStream : Stream
    {
        private readonly Stream _baseStream;

        /// <summary>
        /// The type is compared exactly against ".wbl" and ".qext", dot and case included.
        /// </summary>
        private string FileType { get; set; }

        public string OriginalName { get; set; }
        public string LocalName { get; set; }

        public Stream OutputStream { get; set; }


        public ExtensionStream(Stream originalStream, string fileType)
        {
            _baseStream = originalStream;
            FileType = fileType;
            // Changed stays false for any other file type, or while either name is null or empty.
            Changed = false;
        }

        public override bool CanRead
        {
            get { return Changed ? OutputStream.CanRead : _baseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return Changed ? OutputStream.CanSeek : _baseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _baseStream.CanWrite; }
        }

        public override long Length
        {
            get
            {
                // A read of nothing makes a renamed file's rewrite, so its length is the one read.
                Read(Array.Empty<byte>(), 0, 0);
                // For other file types the zero-length Read leaves Changed false, so this reports
                // the base stream's length.
                return Changed ? OutputStream.Length : _baseStream.Length;
            }
        }

        public override long Position
        {
            get { return Changed ? OutputStream.Position : _baseStream.Position; }
            set { if (Changed) OutputStream.Position = value; else _baseStream.Position = value; }
        }

        private bool Changed { get; set; }

        private void ChangeWbl()
        {
            _baseStream.Position = 0;
            string sourceJs;
            // The StreamReader disposes _baseStream when this block ends, so after the rewrite
            // only OutputStream can be used.
            using (var reader = new StreamReader(_baseStream))
            {
                sourceJs = reader.ReadToEnd();
            }

            // For example, with OriginalName "Chart" and LocalName "_WIP_u_Chart", "Chart.qext"
            // becomes "_WIP_u_Chart.qext".
            sourceJs = sourceJs.Replace(OriginalName + ".qext", LocalName + ".qext");

            // Either .html or .js names are rewritten, never both. This matches the choice
            // GetSenseExtension makes for the reference path.
            if (sourceJs.Contains(OriginalName + ".html"))
            {
                sourceJs = sourceJs.Replace(OriginalName + ".html", LocalName + ".html");
            } else
            {
                sourceJs = sourceJs.Replace(OriginalName + ".js", LocalName + ".js");
            }

            // The text is re-encoded as UTF-8, and GetBytes writes no byte-order mark.
            var modifiedBytes = Encoding.UTF8.GetBytes(sourceJs);
            OutputStream = new MemoryStream(modifiedBytes);

            Changed = true;
        }

        private void ChangeQext()
        {
            _baseStream.Position = 0;
            string sourceJs;
            using (var reader = new StreamReader(_baseStream))
            {
                sourceJs = reader.ReadToEnd();
            }

            // Every occurrence of OriginalName is replaced, not only file names, so any field
            // holding that exact text changes too.
            sourceJs = sourceJs.Replace(OriginalName, LocalName);

            var modifiedBytes = Encoding.UTF8.GetBytes(sourceJs);
            OutputStream = new MemoryStream(modifiedBytes);

            Changed = true;
        }

        public void DisposeAllStreams()
        {
            // OutputStream stays null until a rewrite happens, hence the null checks.
            _baseStream?.Dispose();
            OutputStream?.Dispose();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // If either name is missing, no rewrite happens and the base stream is read as is.
            if (!string.IsNullOrEmpty(OriginalName) && !string.IsNullOrEmpty(LocalName))
            {
                if (FileType == ".wbl")
                {
                    if (!Changed)
                    {
                        ChangeWbl();
                    }
                    return OutputStream.Read(buffer, offset, count);
                }
                else if (FileType == ".qext")
                {
                    if (!Changed) ChangeQext();
                    return OutputStream.Read(buffer, offset, count);
                }
            }

            return _baseStream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Seek acts on the base stream until the rewrite, and on OutputStream after it.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return Changed ? OutputStream.Seek(offset, origin) : _baseStream.Seek(offset, origin);
        }

        public override void Flush()
        {
            _baseStream.Flush();
        }

        public override void SetLength(long value)
        {
            _baseStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _baseStream.Write(buffer, offset, count);
        }
    }
}
