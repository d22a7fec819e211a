/*
 * Recreates the source folder's whole subfolder tree under the destination folder. It returns
 * false, creating nothing, when either folder does not exist, and true otherwise.
 */
using System;
using Microsoft.VisualBasic;

namespace quanedex
{
    public class RecursiveSearch
    {
        public RecursiveSearch()
        {
        }

        public static Boolean run(String in_src, String in_dest)
        {
            Boolean result = false;
            if (!System.IO.Directory.Exists(in_src))
                System.Diagnostics.Debug.Write(in_src + " is not found. Abort");
            else if (!System.IO.Directory.Exists(in_dest))
                System.Diagnostics.Debug.Write(in_dest + " is not found. Abort");
            else
            {
                // Lists nested folders at every depth; CreateDirectory also creates any missing
                // parents, so the listing order does not matter.
                String[] dirs = System.IO.Directory.GetDirectories(in_src, "*", System.IO.SearchOption.AllDirectories);
                foreach (String dname in dirs)
                {
                    System.Diagnostics.Debug.WriteLine(dname);

                    // Only the root prefix is replaced, matched regardless of case; folder names keep
                    // their case.
                    String dest_path = Strings.Replace(dname, in_src, in_dest, Count: 1, Compare: CompareMethod.Text);
                    // Folders that already exist are left as they are, so running again is
                    // harmless.
                    if (!System.IO.Directory.Exists(dest_path))
                        System.IO.Directory.CreateDirectory(dest_path);
                }
                result = true;
            }
            return result;
        }
    }
}
