// A stand-in for Microsoft Excel's object model (Microsoft.Office.Interop.Excel), not Excel itself:
// only the members quanedex calls. A workbook is read as an OpenXML package for its drawing
// shapes, and a chart exports a blank white JPEG of its size, since no renderer is rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public enum MsoShapeType { msoAutoShape = 1, msoGroup = 6, msoPicture = 13 }
}

namespace Microsoft.Office.Interop.Excel
{
    using Microsoft.Office.Core;

    public class Application
    {
        internal Shape Clipboard;

        public Application() { Workbooks = new Workbooks(this); }

        public Workbooks Workbooks { get; }

        public void Quit() { Workbooks.Close(); }
    }

    public class Workbooks : IEnumerable
    {
        readonly Application app;
        internal readonly List<Workbook> List = new List<Workbook>();

        internal Workbooks(Application app) { this.app = app; }

        public IEnumerator GetEnumerator() { return List.ToArray().GetEnumerator(); }

        public Workbook Add()
        {
            Workbook wb = new Workbook(app);
            wb.Worksheets.Add(new Worksheet(wb));
            List.Add(wb);
            return wb;
        }

        /// <summary>
        /// Reads each worksheet's shapes from the drawing part its relationships name. Throws when
        /// the file is no zip package.
        /// </summary>
        public Workbook Open(String Filename, Boolean ReadOnly = false)
        {
            Workbook wb = new Workbook(app);
            using (ZipArchive zip = ZipFile.OpenRead(Filename))
            {
                foreach (ZipArchiveEntry sheet in zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet")).ToList())
                {
                    Worksheet ws = new Worksheet(wb);
                    ZipArchiveEntry rels = zip.GetEntry("xl/worksheets/_rels/" + sheet.Name + ".rels");
                    if (rels != null)
                        foreach (XElement rel in Load(rels).Root.Elements())
                        {
                            String target = rel.Attribute("Target").Value;
                            if (target.Contains("drawings/"))
                                foreach (XElement anchor in Load(zip.GetEntry("xl/drawings/" + System.IO.Path.GetFileName(target))).Root.Elements())
                                    ws.List.AddRange(Shape.Read(anchor, ws));
                        }
                    wb.Worksheets.Add(ws);
                }
            }
            List.Add(wb);
            return wb;
        }

        static XDocument Load(ZipArchiveEntry entry)
        {
            using (System.IO.Stream s = entry.Open())
                return XDocument.Load(s);
        }

        public void Close()
        {
            foreach (Workbook wb in List.ToArray())
                wb.Close(false);
        }
    }

    public class Workbook
    {
        internal readonly Application App;

        internal Workbook(Application app) { App = app; }

        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        /// <summary>
        /// Always the first sheet in this stub; in Excel ActiveSheet is whichever sheet is active,
        /// which after Open need not be the first.
        /// </summary>
        public Object ActiveSheet => Worksheets[0];

        public Chart ActiveChart { get; internal set; }

        public Boolean Saved { get; set; }

        /// <summary>
        /// Does nothing in this stub, while Excel activates the first window of the workbook.
        /// </summary>
        public void Activate() { }

        /// <summary>
        /// SaveChanges is ignored and nothing is written here; Excel saves the workbook when it is
        /// true.
        /// </summary>
        public void Close(Boolean SaveChanges) { App.Workbooks.List.Remove(this); }
    }

    public class Worksheet
    {
        internal readonly Workbook Parent;
        internal readonly List<Shape> List = new List<Shape>();

        internal Worksheet(Workbook wb) { Parent = wb; }

        // A copy, so that a shape can be ungrouped while the sheet's shapes are enumerated.
        public IEnumerable Shapes => List.ToArray();

        public Object ChartObjects() { return new ChartObjects(Parent); }
    }

    public class Shape
    {
        static readonly XNamespace xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        static readonly String[] kinds = { "sp", "pic", "cxnSp", "grpSp" };
        readonly XElement xml;
        readonly Worksheet ws;

        Shape(XElement xml, Worksheet ws) { this.xml = xml; this.ws = ws; }

        internal static IEnumerable<Shape> Read(XElement parent, Worksheet ws)
        {
            return parent.Elements().Where(e => kinds.Contains(e.Name.LocalName)).Select(e => new Shape(e, ws));
        }

        public String Name => xml.Elements().First().Element(xdr + "cNvPr").Attribute("name").Value;

        public Single Width => Size("cx");

        public Single Height => Size("cy");

        // EMU to points.
        Single Size(String axis)
        {
            XElement props = xml.Element(xdr + "spPr") ?? xml.Element(xdr + "grpSpPr");
            return (Int64)props.Element(a + "xfrm").Element(a + "ext").Attribute(axis) / 12700f;
        }

        public MsoShapeType Type => xml.Name.LocalName == "grpSp" ? MsoShapeType.msoGroup
            : xml.Name.LocalName == "pic" ? MsoShapeType.msoPicture : MsoShapeType.msoAutoShape;

        // Puts the group's direct members in its place; a group among them stays a group.
        public void Ungroup()
        {
            ws.List.InsertRange(ws.List.IndexOf(this), Read(xml, ws));
            ws.List.Remove(this);
        }

        /// <summary>
        /// Keeps only a reference for Chart.Paste in this stub; Excel puts the shape on the system
        /// clipboard.
        /// </summary>
        public void Copy() { ws.Parent.App.Clipboard = this; }
    }

    public class ChartObjects
    {
        readonly Workbook wb;

        internal ChartObjects(Workbook wb) { this.wb = wb; }

        public ChartObject Add(Double Left, Double Top, Double Width, Double Height)
        {
            // Left and Top are ignored in this stub; Excel places the new chart at that position
            // on the sheet.
            return new ChartObject(wb, new Chart(wb.App, Width, Height));
        }
    }

    public class ChartObject
    {
        readonly Workbook wb;
        readonly Chart chart;

        internal ChartObject(Workbook wb, Chart chart) { this.wb = wb; this.chart = chart; }

        public void Activate() { wb.ActiveChart = chart; }
    }

    public class Chart
    {
        readonly Application app;
        readonly Double width, height;
        Shape pasted;

        internal Chart(Application app, Double width, Double height) { this.app = app; this.width = width; this.height = height; }

        public void Paste() { pasted = app.Clipboard; }

        // Points as pixels; a blank picture, whatever was pasted.
        public void Export(String Filename, String FilterName, Boolean Interactive)
        {
            using (Bitmap picture = new Bitmap(Math.Max(1, (Int32)Math.Round(width)), Math.Max(1, (Int32)Math.Round(height))))
            {
                using (Graphics g = Graphics.FromImage(picture))
                    g.Clear(Color.White);
                // FilterName is ignored and JPEG is always written in this stub; Excel uses the
                // graphics filter of that name.
                picture.Save(Filename, ImageFormat.Jpeg);
            }
        }
    }
}
