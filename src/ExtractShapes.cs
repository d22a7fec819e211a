/*
 * Exports every shape on every worksheet of an Excel workbook as its own JPG image, by copying the
 * shape, pasting it into a new chart on a scratch workbook and exporting that chart. One Excel
 * instance and one scratch workbook are created on the first run and reused by later runs. run
 * ungroups group shapes in the opened workbook before its export loop. purge closes every open
 * workbook and quits Excel, so it belongs after the last run.
 */
using System;
using Microsoft.VisualBasic;
using Excel = Microsoft.Office.Interop.Excel;

namespace quanedex
{
    public class ExtractShapes
    {
        Excel.Application xl ;
        Excel.Workbook main_wb ;

        /// <summary>
        /// Ungroups each group shape found on each worksheet, changing only the open copy of the
        /// workbook; always returns true.
        /// </summary>
        public Boolean ungroup(Excel.Workbook wb)
        {
            foreach (Excel.Worksheet ws in wb.Worksheets)
            {
                foreach (Excel.Shape shape in ws.Shapes)
                {
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                        shape.Ungroup();
                }
            }
            return true;
        }

        /// <summary>
        /// Images go straight into the in_dest folder, named source file name, "_", a new GUID and
        /// ".jpg", for example "book.xlsx_&lt;guid&gt;.jpg", so repeated runs never overwrite.
        /// Returns true even when an exception was caught and printed.
        /// </summary>
        public Boolean run(String in_src,String in_dest)        {
            if ( xl == null )
                xl = new Excel.Application();
            if (main_wb == null )
                main_wb = xl.Workbooks.Add();
            Excel.Workbook wb = null;

            
            String filename = System.IO.Path.GetFileName(in_src);
             try
            {
                // Opened read-only, and closed in finally without saving, so the ungrouping never
                // reaches the source file.
                wb = xl.Workbooks.Open(in_src, ReadOnly: true);
                wb.Activate();
                 ungroup(wb);
                Int64 i = 0;
                
                    foreach (Excel.Worksheet ws in wb.Worksheets)
                    {
                        foreach (Excel.Shape shape in ws.Shapes)
                        {
                             i++;
                            System.Diagnostics.Debug.Print(shape.Name, shape.Width, shape.Height);
                            shape.Copy();
                            // Each shape gets a new chart at the top-left of the scratch sheet,
                            // sized to the shape so the exported image has its dimensions; these
                            // charts stay on that sheet until purge.
                            Excel.Worksheet s = (Excel.Worksheet)main_wb.ActiveSheet;
                            Excel.ChartObject obj = ((Excel.ChartObjects)s.ChartObjects()).Add(0, 0, shape.Width, shape.Height);
                            obj.Activate();
                            // Pastes whatever shape.Copy put on the clipboard, so the Copy call
                            // must come first.
                            main_wb.ActiveChart.Paste();
                            main_wb.ActiveChart.Export(
                                in_dest + System.IO.Path.DirectorySeparatorChar + filename + "_" + System.Guid.NewGuid().ToString() + ".jpg", "JPG", false);
                        }
                    }
                
           }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            finally
            {
                if (wb != null)
                {
                    // Marking it saved keeps Close from prompting about the ungrouping changes.
                    wb.Saved = true;
                    wb.Close(false);
                }
               
            }
            
            return true;
        }

        public ExtractShapes()
        {
            xl = null;
            main_wb = null;
        }
        public void purge()
        {
            // Marks every open workbook, the scratch one included, as saved so that closing them
            // raises no save prompts.
            if (xl != null)
            {
                foreach (Excel.Workbook wb in xl.Workbooks)
                {
                    wb.Saved = true;
                }
                xl.Workbooks.Close();
                xl.Quit();
                xl = null;
            }
        }
    }
}
