/*
 * Compresses a single file into a GZip file and expands one back, building each output name from
 * the source file name and a folder prefix, and reporting success as a bool instead of throwing.
 * Compression reads the whole source into memory and writes it through a GZipStream layered over
 * the output FileStream. Decompression streams the source through a GZipStream into the output in
 * fixed-size chunks. Each method opens and closes its own streams in its finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Security.Cryptography;

namespace PelneLin 
{
    public class FileCompressDecompress
    {

        public bool CompressFile(string SourceFile, string DestinationPath)
        {
            // The destination is passed by reference as a local copy, so a caller of this overload
            // never sees the full output path that the other overload builds.
            return CompressFile(SourceFile, ref DestinationPath, "");
        }

        public bool CompressFile(string SourceFile, ref string DestinationPath, string LsAppendExtension)
        {
            bool lbret = false;
            FileStream LosInFile = null;
            FileStream LosOutFile = null;
            GZipStream GZipStreamOutFile = null;
            byte[] buffer;
            string LsFileName = "";

            try
            {
                // LastIndexOfAny yields -1 when the path has no slash of either kind, so adding
                // one keeps the whole string as the file name.
                LsFileName = SourceFile.Substring(SourceFile.LastIndexOfAny(@"\/".ToCharArray()) + 1);

                if (LsAppendExtension == "")
                {
                    LsFileName = Path.GetFileNameWithoutExtension(LsFileName) + ".GZip";
                }
                else
                {
                    LsFileName = LsFileName + "." + LsAppendExtension;
                }

                // DestinationPath is concatenated directly, so it must end with a separator. From
                // this line on, the caller's variable holds the full output path, even if a later
                // step fails.
                DestinationPath = DestinationPath + LsFileName;

                if (File.Exists(DestinationPath))
                    File.Delete(DestinationPath);

                LosOutFile = new FileStream(DestinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // leaveOpen is true, so disposing the GZipStream leaves the FileStream open, and
                // the finally block closes that stream separately.
                GZipStreamOutFile = new GZipStream(LosOutFile, CompressionMode.Compress, true);                

                LosInFile = new FileStream(SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The buffer is sized to the whole source file, so the entire file is held in
                // memory at once.
                buffer = new byte[LosInFile.Length];
                LosInFile.Read(buffer, 0, buffer.Length);
                LosInFile.Close();
                LosInFile = null;

                GZipStreamOutFile.Write(buffer, 0, buffer.Length);
                lbret = true;
            }
            catch (Exception)
            {
                lbret = false;
            }
            finally
            {
                // The GZipStream is disposed before the FileStream, so its remaining compressed
                // data and GZip footer reach the file before the file is closed.
                if (GZipStreamOutFile != null)
                {
                    GZipStreamOutFile.Flush();
                    GZipStreamOutFile.Dispose();
                    GZipStreamOutFile.Close();
                    GZipStreamOutFile = null;
                }

                if (LosOutFile != null)
                {
                    LosOutFile.Flush();
                    LosOutFile.Dispose();
                    LosOutFile.Close();
                    LosOutFile = null;
                }

                if (LosInFile != null)
                {
                    LosInFile.Flush();
                    LosInFile.Dispose();
                    LosInFile.Close();
                    LosInFile = null;
                }
            }
            return lbret;
        }

        public bool DecompressFile(string SourceFile, string DestinationPath, string DecompressedFileExtension)
        {
            bool lbret = false;
            FileStream LosInFile = null;
            FileStream LosOutFile = null;
            GZipStream GZipStreamInFile = null;
            byte[] InBuffer = new byte[4096];
            int i = 0;
            string LsInFileName = ""; 

            try
            {
                LsInFileName = SourceFile.Substring(SourceFile.LastIndexOfAny(@"\/".ToCharArray()) + 1);
                // Only the last extension is replaced, so report.GZip with csv yields report.csv.
                // The file is written under DestinationPath, which must end with a separator, and
                // FileMode.Create overwrites any existing file.
                LsInFileName = Path.GetFileNameWithoutExtension(LsInFileName) + "." + DecompressedFileExtension;

                LosInFile = new FileStream(SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                LosOutFile = new FileStream(DestinationPath + LsInFileName, FileMode.Create, FileAccess.Write, FileShare.None);
                GZipStreamInFile = new GZipStream(LosInFile, CompressionMode.Decompress, true);               

                do
                {
                    // Read returns 0 only at the end of the decompressed data, which ends the
                    // loop. A source that is not valid GZip throws, and the method then returns
                    // false.
                    i = GZipStreamInFile.Read(InBuffer, 0, 4096);
                    if (i != 0) LosOutFile.Write(InBuffer, 0, i);

                } while (i > 0);
                lbret = true;
            }
            catch (Exception)
            {
                lbret = false;
            }
            finally
            {
                if (GZipStreamInFile != null)
                {
                    GZipStreamInFile.Flush();
                    GZipStreamInFile.Dispose();
                    GZipStreamInFile.Close();
                    GZipStreamInFile = null;
                }

                if (LosOutFile != null)
                {
                    LosOutFile.Flush();
                    LosOutFile.Dispose();
                    LosOutFile.Close();
                    LosOutFile = null;
                }

                if (LosInFile != null)
                {
                    LosInFile.Flush();
                    LosInFile.Dispose();
                    LosInFile.Close();
                    LosInFile = null;
                }
            }

            return lbret;
        }
    }
}
