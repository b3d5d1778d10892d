/*
 * Wraps GZipStream to compress a file beside itself, decompress a file to another file or to a
 * byte array, and copy between streams. Every stream sits in a using block, so files are closed
 * even when copying throws. CompressFile and DecompressFile both send data through CopyStream's 32
 * KB buffer loop, while DecompressFileToArray reads 4096-byte chunks into memory.
 */
using System.IO;
using System.IO.Compression;

namespace Brivetec.Utility
{
    public static class CUtilCompression
    {
        /// <summary>
        /// Compress a file using the GZip algorithm
        /// http://stackoverflow.com/questions/7343465/compression-decompression-string-with-c-sharp
        /// </summary>
        public static long CompressFile (FileInfo fileToCompress, string sExtension)
        {
            long lSize = 0;
            using (FileStream originalFileStream = fileToCompress.OpenRead ())
            {
                // Files that already have the target extension are skipped and 0 is returned. The
                // comparison is case-sensitive, and sExtension must include the dot, e.g. ".gz"
                // turns data.bin into data.bin.gz.
                if (fileToCompress.Extension != sExtension)
                {
                    using (FileStream compressedFileStream = File.Create (
                        fileToCompress.FullName + sExtension))
                    {
                        // leaveOpen is true so the file stream is still usable after the GZip
                        // stream is disposed; that dispose flushes the final block, so Length then
                        // covers the full compressed output.
                        using (GZipStream compressionStream = new GZipStream (
                            compressedFileStream, CompressionMode.Compress, true))
                        {
                            CopyStream (originalFileStream, compressionStream);
                        }
                        lSize = compressedFileStream.Length;
                    }
                }
            }
            return lSize;
        }

        /// <summary>
        /// Decompress a file compressed with the GZip algorithm
        /// http://stackoverflow.com/questions/7343465/compression-decompression-string-with-c-sharp
        /// </summary>
        public static void DecompressFile (FileInfo fileToDecompress, string newFileName)
        {
            using ( FileStream originalFileStream = fileToDecompress.OpenRead () )
            {
                // File.Create overwrites any existing file at newFileName.
                using ( FileStream decompressedFileStream = File.Create ( newFileName ) )
                {
                    using ( GZipStream decompressionStream = new GZipStream ( originalFileStream,
                        CompressionMode.Decompress ) )
                    {
                        CopyStream ( decompressionStream, decompressedFileStream );
                    }
                }
            }
        }

        public static void CopyStream (Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];
            int read;
            // Read returning 0 marks the end of the stream; a short read is written with its own
            // count, so only filled bytes are copied.
            while ((read = input.Read (buffer, 0, buffer.Length)) > 0)
            {
                output.Write (buffer, 0, read);
            }
        }

        public static byte[] DecompressFileToArray (FileInfo fileToDecompress)
        {
            using (FileStream originalFileStream = fileToDecompress.OpenRead ())
            {
                using (GZipStream decompressionStream = new GZipStream (originalFileStream, CompressionMode.Decompress))
                {
                    var buffer = new byte[4096];
                    using (var memory = new MemoryStream ())
                    {
                        int count = 0;
                        do
                        {
                            count = decompressionStream.Read (buffer, 0, 4096);
                            if (count > 0)
                            {
                                memory.Write (buffer, 0, count);
                            }
                        }
                        while (count > 0);
                        return memory.ToArray ();
                    }
                }
            }
        }

        /// <summary>
        /// Copies like CopyStream but with a caller-chosen buffer size; a size of 0 makes Read
        /// return 0 at once, so nothing is copied.
        /// </summary>
        public static void CopyTo (this Stream input, Stream output, int iBufferSize)
        {
            byte[] buffer = new byte[iBufferSize];
            int read;
            while ((read = input.Read (buffer, 0, buffer.Length)) > 0)
            {
                output.Write (buffer, 0, read);
            }
        }
    }
}
