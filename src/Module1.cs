/*
 * Command-line entry point taking a source folder and a destination folder. It first mirrors the
 * source folder tree under the destination. Then, for each Excel file anywhere under the source,
 * it exports the file's shapes as JPGs into the mirrored folder, zips the file there and appends
 * the file's MD5 hash to that folder's md5.sum. One ExtractShapes instance serves every file, so a
 * single Excel instance is reused, and purge shuts it down in finally even when the loop throws.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic;
using System.Security.Cryptography;
using Ionic.Zip;
using System.IO;

namespace quanedex
{
    class Module1
    {
        /// <summary>
        /// Single-threaded apartment for the COM calls into Excel and the clipboard copy and paste
        /// they rely on.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            
            // Sends Debug output, including usage and error messages, to the console; Debug calls
            // only run in builds that define DEBUG.
            System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(Console.Out));
            
            // Element 0 is the program path, so a length of 3 means exactly two user arguments.
            if (System.Environment.GetCommandLineArgs().Length != 3)
            {
                System.Diagnostics.Debug.WriteLine("Usage:pg src_folder dest_folder");
                return;
            }
            MD5CryptoServiceProvider md5Prov = new MD5CryptoServiceProvider();

            String src ,dest ;
            src= System.Environment.GetCommandLineArgs()[1];
            dest = System.Environment.GetCommandLineArgs()[2];
            System.Diagnostics.Debug.Print(src, dest);

            // The mirrored folders must exist before the exports, zips and md5.sum files are
            // written into them.
            if (!RecursiveSearch.run(src,dest))
            {
                System.Diagnostics.Debug.WriteLine("abort.end");
                return;
            }
#region run
            ExtractShapes exs = new ExtractShapes();
            try
            {
                // The "*.xls*" pattern matches both ".xls" and ".xlsx" files.
                String[] xlsxs = System.IO.Directory.GetFiles(src, "*.xls*", System.IO.SearchOption.AllDirectories);
                foreach (String xlsx in xlsxs)
                {
                    // Example: with src "C:\In" and dest "D:\Out", the file "c:\in\a\b.xlsx" maps
                    // to "D:\Out\a\b.xlsx", so dest_path is "D:\Out\a".
                    String dest_file =  Strings.Replace(xlsx, src, dest, Count: 1, Compare: CompareMethod.Text);
                    String dest_path = System.IO.Path.GetDirectoryName(dest_file);

                    // Open and shape export failures are handled inside run, so zipping and
                    // checksumming still happen for that file.
                    exs.run(xlsx, dest_path);

                    FileStream file = null;

                    try
                    {
                        file = new System.IO.FileStream(xlsx, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                        // The hash is taken over the source file's bytes, not over the zip.
                        byte[] retVal = md5Prov.ComputeHash(file);

                        String filename = System.IO.Path.GetFileName(xlsx);
                        StringBuilder sb = new StringBuilder();
                        // Two lowercase hex digits per byte give the usual 32-character MD5
                        // string.
                        foreach (byte b in retVal)
                            sb.Append(b.ToString("x2")) ;

                        // create zip file.
                       ZipFile zip = new ZipFile (dest_path + System.IO.Path.DirectorySeparatorChar + filename + ".zip") ;
                       // Adds the source file to the archive, replacing any entry of the same
                       // name.
                       zip.UpdateFile (xlsx) ;
                       zip.ZipErrorAction = Ionic.Zip.ZipErrorAction.Skip ;
                       zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                        zip.Save() ;
                       zip = null ;

                        // create md5sum file
                       String md5file = dest_path + System.IO.Path.DirectorySeparatorChar + "md5.sum";
                        // Each line is "hash filename", one per processed file; running again
                        // appends further lines for the same files.
                        if (!System.IO.File.Exists(md5file))
                        {
                            StreamWriter writer2 = new StreamWriter(md5file , false);
                            writer2.Close();
                            writer2 = null ;
                        }
                        StreamWriter writer = new StreamWriter(md5file , true);

                        writer.WriteLine(sb.ToString() + " " + filename ) ;
                       writer.Close() ;
                        writer = null ;
                    }
                    catch (Exception e)
                    {
                        // A failure here is logged and the loop moves on to the next file.
                        System.Diagnostics.Debug.WriteLine(e.Message);
                    }
                    finally
                    {
                        if (file != null)
                            file.Close();
                    }

                }
            }
            catch (Exception e)
            {
                // An exception here, such as one from GetFiles, stops processing of every
                // remaining file.
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
            finally
            {
                exs.purge();
            }
            #endregion 
        }

    }
}
