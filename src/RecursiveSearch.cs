using System;
using Microsoft.VisualBasic;

namespace quanedex
{
    public class RecursiveSearch
    {
        public RecursiveSearch()
        {
        }

        /// <summary>
        /// Recreates every subfolder of in_src under in_dest. Returns false when either root folder
        /// is missing, without creating anything.
        /// </summary>
        public static Boolean run(String in_src, String in_dest)
        {
            Boolean result = false;
            if (!System.IO.Directory.Exists(in_src))
                System.Diagnostics.Debug.Write(in_src + " is not found. Abort");
            else if (!System.IO.Directory.Exists(in_dest))
                System.Diagnostics.Debug.Write(in_dest + " is not found. Abort");
            else
            {
                String[] dirs = System.IO.Directory.GetDirectories(in_src, "*", System.IO.SearchOption.AllDirectories);
                foreach (String dname in dirs)
                {
                    System.Diagnostics.Debug.WriteLine(dname);

                    // Paths are upper-cased before replacing so the root prefix matches regardless
                    // of case; created folder names therefore come out upper-case.
                    String dest_path = Strings.UCase(dname).Replace(Strings.UCase(in_src), Strings.UCase(in_dest));
                    if (!System.IO.Directory.Exists(dest_path))
                        System.IO.Directory.CreateDirectory(dest_path);
                }
                result = true;
            }
            return result;
        }
    }
}
