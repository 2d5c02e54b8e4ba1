/*
 * Calls Form1's private save methods directly through Driver.Call after putting the workbook,
 * sheet and folder fields they read into place with Driver.Set, then reads the written files back
 * with Books.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace TorteDex.Tests
{
    /// <summary>
    /// The save methods of the Excel branch, on a workbook opened through the automation
    /// stand-in as the workers open it.
    /// </summary>
    public class ExcelStandInTests
    {
        /// <summary>
        /// Puts xlApp and xlWorkBook on Form1 before any save method is called.
        /// </summary>
        private static Workbook Open(Driver d, string path)
        {
            ApplicationClass app = new ApplicationClass();
            d.Set("xlApp", app);
            Workbook book = app.Workbooks.Open(path, 0, false, 5, "", "", true, XlPlatform.xlWindows, Type.Missing, true, false, 0, true, false, false);
            d.Set("xlWorkBook", book);
            return book;
        }

        [Fact]
        public void SaveMethodsWriteTheMarkedWorkbookAndRenameWhenAsked()
        {
            string folder = Books.Folder();
            string output = Books.Folder();
            string source = Books.Write(Path.Combine(folder, "book.xls"));
            Driver.Run(d =>
            {
                Workbook book = Open(d, source);
                // Marks A1 of each sheet in the form AssertConverted accepts: "Name" loses its
                // first two characters and becomes "Demome", "Item" becomes "Demoem".
                for (int x = 1; x <= book.Worksheets.Count; x++)
                {
                    Worksheet sheet = book.Worksheets.get_Item(x) as Worksheet;
                    Range cell = sheet.Cells[1, 1] as Range;
                    sheet.Cells[1, 1] = cell.Text.ToString().Remove(0, 2).Insert(0, "Demo");
                }
                // savexslx is expected to write book.xlsx into dirpath.
                d.Set("dirpath", output);
                d.Call("savexslx", "book");
                Books.AssertConverted(Path.Combine(output, "book.xlsx"));
                Assert.Equal("Demome", Books.Read(Path.Combine(output, "book.xlsx"))["People"][0][0]);

                // saveselfxsl writes book.xls into sourcefolder, here the same output folder.
                d.Set("sourcefolder", output);
                d.Call("saveselfxsl", "book");
                Books.AssertConverted(Path.Combine(output, "book.xls"));

                // book.xlsx now exists, so this save clashes; Rename makes it book_1.xlsx, which
                // savedpath must report.
                d.Answer = f => f is Ask_Message ? "Rename" : "OK";
                d.Call("savexslx", "book");
                Assert.Equal(Path.Combine(output, "book_1.xlsx"), d.Get<string>("savedpath"));
                Books.AssertConverted(Path.Combine(output, "book_1.xlsx"));
            });
        }

        [Fact]
        public void RowsPast65536GoToNewSheetsWhenSavedAsXls()
        {
            string folder = Books.Folder();
            XSSFWorkbook big = new XSSFWorkbook();
            NPOI.SS.UserModel.ISheet first = big.CreateSheet("Data");
            // Two full blocks past the first 65536 rows and one row more.
            for (int r = 0; r < 131073; r++)
                first.CreateRow(r).CreateCell(0).SetCellValue("row" + (r + 1));
            string source = Path.Combine(folder, "big.xlsx");
            using (FileStream stream = File.Create(source))
                big.Write(stream);
            Driver.Run(d =>
            {
                Workbook book = Open(d, source);
                // ws is the first sheet, whose rows get split; selecteduserpath and dirpath both
                // point at the source folder, where big.xls is read back.
                d.Set("ws", book.Worksheets.get_Item(1));
                d.Set("selecteduserpath", folder);
                d.Set("dirpath", folder);
                // 131073 rows is 2 × 65536 + 1, and an .xls sheet holds at most 65536 rows, so the
                // save splits them into Data (rows 1 to 65536), Sheet2 (65537 to 131072) and
                // Sheet3 with the last row.
                d.Call("savexsldiffersheet", "big");
                var sheets = Books.Read(Path.Combine(folder, "big.xls"));
                Assert.Equal(new[] { "Data", "Sheet2", "Sheet3" }, sheets.Keys.ToArray());
                Assert.Equal(65536, sheets["Data"].Length);
                Assert.Equal("row65536", sheets["Data"][65535][0]);
                Assert.Equal(65536, sheets["Sheet2"].Length);
                Assert.Equal("row65537", sheets["Sheet2"][0][0]);
                Assert.Equal(new[] { "row131073" }, sheets["Sheet3"].Select(row => row[0]).ToArray());
            });
        }
    }
}
