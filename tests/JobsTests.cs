/*
 * Runs quanedex.exe under mono as a separate process, the way a user would, and checks its output,
 * its exit code and what it leaves under a destination folder. Each test gets a fresh temporary
 * root holding src, with dest created only where a test needs it, and the root is deleted
 * afterwards. Helper methods build minimal .xlsx packages whose drawing part holds shape XML in
 * the form the Excel stub reads, with sizes given in points. The tests then compare exported JPEG
 * sizes, zip contents and md5.sum lines against values worked out from those sizes and from the
 * files' hashes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace quanedex.Tests
{
    // Each test starts the program as a user does, in a folder of its own.
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// root.
        /// </summary>
        readonly String root = Path.Combine(Path.GetTempPath(), "quanedex-" + Guid.NewGuid().ToString("N"));
        readonly String src, dest;

        public JobsTests()
        {
            src = Path.Combine(root, "src");
            dest = Path.Combine(root, "dest");
            // This also creates root, but dest stays absent so each test decides whether it
            // exists.
            Directory.CreateDirectory(src);
        }

        /// <summary>
        /// xUnit makes one instance per test and disposes it afterwards, so every output the
        /// program wrote is removed with the root.
        /// </summary>
        public void Dispose() { Directory.Delete(root, true); }

        String Run(params String[] args)
        {
            // Each argument is put in double quotes so a path with spaces stays one argument, and
            // the working folder is root so relative "src" and "dest" resolve under it.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quanedex.exe") + "\" " + String.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
            using (Process p = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                String output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Every run is expected to end with code 0, including the usage and abort cases.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// With no inner XML this builds a plain sp with spPr, otherwise a grpSp with grpSpPr
        /// followed by the inner shapes. Points are stored as EMU: 100 becomes 1270000, which the
        /// stub divides by 12700 to get back 100.
        /// </summary>
        static String Shape(String name, Int32 width, Int32 height, String inner = null)
        {
            String kind = inner == null ? "sp" : "grpSp";
            return "<xdr:" + kind + "><xdr:nv><xdr:cNvPr id=\"1\" name=\"" + name + "\"/></xdr:nv><xdr:" + (inner == null ? "spPr" : "grpSpPr")
                + "><a:xfrm><a:ext cx=\"" + width * 12700 + "\" cy=\"" + height * 12700 + "\"/></a:xfrm></xdr:" + (inner == null ? "spPr" : "grpSpPr") + ">" + inner + "</xdr:" + kind + ">";
        }

        // An .xlsx package holding one sheet whose drawing has the given shapes, one an anchor.
        static void Workbook(String path, params String[] shapes)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Write(zip, "xl/worksheets/sheet1.xml", "<worksheet/>");
                // Without shapes no relationships part is written, so the stub finds no drawing
                // and the sheet has no shapes.
                if (shapes.Length == 0)
                    return;
                Write(zip, "xl/worksheets/_rels/sheet1.xml.rels", "<Relationships><Relationship Id=\"rId1\" Target=\"../drawings/drawing1.xml\"/></Relationships>");
                Write(zip, "xl/drawings/drawing1.xml", "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                    + String.Concat(shapes.Select(s => "<xdr:twoCellAnchor><xdr:from/>" + s + "<xdr:clientData/></xdr:twoCellAnchor>")) + "</xdr:wsDr>");
            }
        }

        static void Write(ZipArchive zip, String name, String text)
        {
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open()))
                w.Write(text);
        }

        static String Md5(String path)
        {
            using (MD5 md5 = MD5.Create())
                return String.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Contains("Usage:pg src_folder dest_folder", Run());
            // Root still holds only src, so printing usage creates nothing.
            Assert.Equal(new[] { src }, Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void MissingFolderAborts()
        {
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            String output = Run(src, dest);
            Assert.Contains(dest + " is not found. Abort", output);
            Assert.Contains("abort.end", output);
            Assert.False(Directory.Exists(dest));

            Directory.CreateDirectory(dest);
            // A missing source makes run return false and leaves the existing dest empty.
            Assert.False(RecursiveSearch.run(Path.Combine(root, "missing"), dest));
            Assert.Empty(Directory.GetFileSystemEntries(dest));
        }

        [Fact]
        public void MirrorsTheFolderTree()
        {
            Directory.CreateDirectory(Path.Combine(src, "Reports", "2024"));
            // A folder named src inside the source tree, and an empty folder, are both expected to
            // be recreated under dest.
            Directory.CreateDirectory(Path.Combine(src, "Reports", "src"));
            Directory.CreateDirectory(Path.Combine(src, "Empty"));
            Directory.CreateDirectory(dest);
            Run("src", "dest");
            Assert.Equal(new[] { "Empty", "Reports", Path.Combine("Reports", "2024"), Path.Combine("Reports", "src") },
                Directory.GetDirectories(dest, "*", SearchOption.AllDirectories).Select(d => d.Substring(dest.Length + 1)).OrderBy(d => d));
        }

        // Shapes, zip and md5.sum, over two runs with the workbook changed between them, in a
        // subfolder named like the relative source folder.
        [Fact]
        public void ExportsZipsAndSumsEachWorkbook()
        {
            String folder = Path.Combine(src, "Reports", "src"), book = Path.Combine(folder, "book.xlsx"), plain = Path.Combine(folder, "plain.xlsx");
            String mirror = Path.Combine(dest, "Reports", "src");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(dest);
            // Outer holds A and the group Inner, which holds B and C.
            String group = Shape("Outer", 90, 90, Shape("A", 20, 10) + Shape("Inner", 30, 40, Shape("B", 5, 5) + Shape("C", 6, 6)));
            Workbook(book, Shape("Box", 100, 50), group);
            Workbook(plain);
            String firstSum = Md5(book);
            Run("src", "dest");

            String[] first = Directory.GetFiles(mirror, "*.jpg");
            Assert.All(first, f => Assert.Matches("^book\\.xlsx_[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\\.jpg$", Path.GetFileName(f)));
            // The stub exports a blank image of the shape's size in points as pixels, so sizes
            // identify shapes: Box, A and Inner. Outer, B and C get no picture.
            Assert.Equal(new[] { "100x50", "20x10", "30x40" }, first.Select(f => { using (Image i = Image.FromFile(f)) return i.Width + "x" + i.Height; }).OrderBy(s => s));

            File.Delete(book);
            Workbook(book, Shape("Box", 100, 50), group, Shape("More", 7, 8));
            Run("src", "dest");

            String[] second = Directory.GetFiles(mirror, "*.jpg");
            // The three files from the first run plus Box, A, Inner and More from the second run
            // make seven.
            Assert.Equal(7, second.Length);
            Assert.Subset(second.ToHashSet(), first.ToHashSet());
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(mirror, "book.xlsx.zip")))
            using (MemoryStream bytes = new MemoryStream())
            {
                zip.Entries.Single(e => e.Name == "book.xlsx").Open().CopyTo(bytes);
                // The zip is expected to hold the changed workbook, not the one from the first
                // run.
                Assert.Equal(File.ReadAllBytes(book), bytes.ToArray());
            }
            String p = Md5(plain) + " plain.xlsx";
            // One line is expected per workbook per run, as hash, space and file name: book's old
            // and new sums, and plain's sum twice.
            Assert.Equal(new[] { firstSum + " book.xlsx", Md5(book) + " book.xlsx", p, p }.OrderBy(l => l), File.ReadAllLines(Path.Combine(mirror, "md5.sum")).OrderBy(l => l));
        }

        [Fact]
        public void UnreadableWorkbookEndsNormally()
        {
            Directory.CreateDirectory(dest);
            String broken = Path.Combine(src, "broken.xlsx");
            // Not a zip, so opening it as a package throws, while gone.xlsx is a link to a file
            // that does not exist.
            File.WriteAllText(broken, "no zip");
            Process.Start("ln", "-s " + Path.Combine(root, "moved.xlsx") + " " + Path.Combine(src, "gone.xlsx")).WaitForExit();
            Directory.CreateDirectory(Path.Combine(src, "Reports"));
            Workbook(Path.Combine(src, "Reports", "later.xlsx"));
            // The program's output must contain the message of the same failure.
            String message = Assert.ThrowsAny<Exception>(() => ZipFile.OpenRead(broken)).Message;
            Assert.Contains(message, Run(src, dest));
            // The workbooks after the ones that can't be opened or read are still done.
            Assert.Equal(new[] { Md5(broken) + " broken.xlsx" }, File.ReadAllLines(Path.Combine(dest, "md5.sum")));
            Assert.True(File.Exists(Path.Combine(dest, "Reports", "later.xlsx.zip")));
        }
    }
}
