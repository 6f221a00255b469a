/*
 * Runs the engine on workbooks. It reads built-in and custom properties by name in any case, with
 * custom ones behind a "c:" prefix. It writes values that are converted to each property's type
 * and reads them back after a save, and does the same round trip on a binary .xls written with
 * NPOI. It also lists the external targets of linked pictures and OLE objects. The OOXML workbooks
 * are assembled from XML strings by the TestFiles helpers, so each test holds just the parts and
 * relationships it needs.
 */
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using static BcOfficeManaged.Tests.TestFiles;

namespace BcOfficeManaged.Tests
{
    public class ExcelTests
    {
        private const string MainType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml";
        private const string Sheet = "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"/>";

        /// <summary>
        /// Book gives one sheet per relationship id, named S1, S2 and so on with sheetId 1, 2, plus
        /// one externalReference to rId3 every time. For example, Book("rId1", "rId2") lists S1 on
        /// rId1 and S2 on rId2.
        /// </summary>
        private static string Book(params string[] sheetIds)
        {
            string sheets = string.Concat(sheetIds.Select((id, i) => $"<sheet name=\"S{i + 1}\" sheetId=\"{i + 1}\" r:id=\"{id}\"/>"));
            return "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                $"<sheets>{sheets}</sheets><externalReferences><externalReference r:id=\"rId3\"/></externalReferences></workbook>";
        }

        /// <summary>
        /// There are five custom properties, one of each stored type: lpwstr string, i4 int, r8
        /// double, bool and filetime date. The core part adds the title and creation time, and the
        /// app part adds the company and AppVersion.
        /// </summary>
        private static string Xlsx()
        {
            return Package("sales.xlsx", "xl/workbook.xml", MainType, Book("rId1"),
                Core("<dc:title>Sales</dc:title><dcterms:created xsi:type=\"dcterms:W3CDTF\">2020-01-02T03:04:05Z</dcterms:created>"),
                App("<Company>Acme</Company><AppVersion>16.0300</AppVersion>"),
                Custom(("Text", "lpwstr", "abc"), ("Count", "i4", "3"), ("Ratio", "r8", "1.5"), ("Done", "bool", "false"), ("Due", "filetime", "2022-03-04T05:06:07Z")),
                ("xl/_rels/workbook.xml.rels", Rels(("worksheet", "worksheets/sheet1.xml", false))),
                ("xl/worksheets/sheet1.xml", Sheet));
        }

        [Fact]
        public void ReadsPropertiesByNamesInAnyCase()
        {
            BcOfficeEngine engine = PastLicence(Xlsx());
            // Names match in any case, and DocumentVersion reads the app part's AppVersion. An
            // unknown built-in name or an absent custom name comes back invalid instead of failing
            // the whole read.
            var p = Read(engine, "title", "COMPANY", "createdtime", "DocumentVersion", "c:text", "c:Count", "c:Ratio", "c:Done", "c:DUE", "Unknown", "c:Missing");
            AssertProperty(p[0], "Sales", PropertyTypes.Type_String);
            AssertProperty(p[1], "Acme", PropertyTypes.Type_String);
            AssertProperty(p[2], Utc(2020, 1, 2, 3, 4, 5), PropertyTypes.Type_Date);
            AssertProperty(p[3], "16.0300", PropertyTypes.Type_String);
            AssertProperty(p[4], "abc", PropertyTypes.Type_String);
            AssertProperty(p[5], 3, PropertyTypes.Type_Int);
            AssertProperty(p[6], 1.5, PropertyTypes.Type_Double);
            AssertProperty(p[7], false, PropertyTypes.Type_Bool);
            AssertProperty(p[8], Utc(2022, 3, 4, 5, 6, 7), PropertyTypes.Type_Date);
            Assert.False(p[9].IsValid);
            Assert.False(p[10].IsValid);
        }

        [Fact]
        public void WritesConvertedValuesAndSaves()
        {
            string path = Xlsx();
            BcOfficeEngine engine = PastLicence(path);
            // String values are converted to the property's type, so "true" becomes a bool for
            // c:Done, while a double is written as it is.
            var written = Write(engine, ("Title", "Sales 2"), ("DocumentVersion", "17.0000"), ("c:Done", "true"), ("c:Ratio", 2.25));
            Assert.All(written, p => Assert.True(p.IsValid));
            Assert.True(engine.GetIsDirty());
            // "not a date" cannot become c:Due's date, so only that property is invalid, and the
            // reread below still gives the old 2022-03-04 value.
            Assert.False(Write(engine, ("c:Due", "not a date"))[0].IsValid);
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());

            // The file is reopened on the same engine without a close, so there is no second
            // licence refusal, and the values come back from the saved file.
            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            var p = Read(engine, "Title", "DocumentVersion", "c:Done", "c:Ratio", "c:Due");
            AssertProperty(p[0], "Sales 2", PropertyTypes.Type_String);
            AssertProperty(p[1], "17.0000", PropertyTypes.Type_String);
            AssertProperty(p[2], true, PropertyTypes.Type_Bool);
            AssertProperty(p[3], 2.25, PropertyTypes.Type_Double);
            AssertProperty(p[4], Utc(2022, 3, 4, 5, 6, 7), PropertyTypes.Type_Date);
        }

        [Fact]
        public void ReadsWritesAndSavesABinaryWorkbook()
        {
            string path = NewPath("budget.xls");
            var workbook = new HSSFWorkbook();
            workbook.CreateSheet("Budget");
            // This creates the summary and document summary information that the next lines fill;
            // a new HSSFWorkbook has neither until it is called.
            workbook.CreateInformationProperties();
            workbook.SummaryInformation.Title = "Budget";
            workbook.DocumentSummaryInformation.CustomProperties = Custom("Year", 2024);
            using (FileStream file = File.Create(path))
            {
                workbook.Write(file);
            }
            BcOfficeEngine engine = PastLicence(path);
            var p = Read(engine, "Title", "c:Year");
            AssertProperty(p[0], "Budget", PropertyTypes.Type_String);
            AssertProperty(p[1], 2024, PropertyTypes.Type_Int);
            Write(engine, ("Title", "Budget 2"), ("c:Year", "2025"));
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());

            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            p = Read(engine, "Title", "c:Year");
            AssertProperty(p[0], "Budget 2", PropertyTypes.Type_String);
            AssertProperty(p[1], 2025, PropertyTypes.Type_Int);
        }

        [Fact]
        public void ListsLinkedPicturesAndOleObjectsInSheetOrder()
        {
            // Sheet1 holds two OLE objects: one linked through its link attribute with no r:id,
            // and one embedded through rId2 to an internal .bin part.
            string ole = "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                "<oleObjects><oleObject progId=\"Word.Document.12\" link=\"[1]!''''\" shapeId=\"1025\"/><oleObject progId=\"Package\" shapeId=\"1026\" r:id=\"rId2\"/></oleObjects></worksheet>";
            string path = Package("links.xlsx", "xl/workbook.xml", MainType, Book("rId1", "rId2"), null, null, null,
                ("xl/_rels/workbook.xml.rels", Rels(("worksheet", "worksheets/sheet1.xml", false), ("worksheet", "worksheets/sheet2.xml", false), ("externalLink", "externalLinks/externalLink1.xml", false))),
                ("xl/worksheets/sheet1.xml", ole),
                ("xl/worksheets/_rels/sheet1.xml.rels", Rels(("drawing", "../drawings/drawing1.xml", false), ("oleObject", "../embeddings/oleObject1.bin", false))),
                ("xl/drawings/_rels/drawing1.xml.rels", Rels(("image", @"C:\pics\chart.png", true))),
                ("xl/externalLinks/externalLink1.xml", "<externalLink xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"/>"),
                ("xl/externalLinks/_rels/externalLink1.xml.rels", Rels(("oleObject", @"C:\docs\note.docx", true))),
                ("xl/worksheets/sheet2.xml", Sheet),
                ("xl/worksheets/_rels/sheet2.xml.rels", Rels(("drawing", "../drawings/drawing2.xml", false))),
                ("xl/drawings/_rels/drawing2.xml.rels", Rels(("image", "../media/image1.png", false))));
            BcOfficeEngine engine = PastLicence(path);
            // Only external targets are listed: first the external image of sheet1's drawing, then
            // the OLE target from the external link part. The internal embedding and sheet2's
            // internal media image are left out.
            Assert.Equal(new[] { @"C:\pics\chart.png", @"C:\docs\note.docx" }, engine.GetReferences(out OfficeResCode result));
            Assert.Equal(OfficeResCode.Res_OK, result);
        }
    }
}
