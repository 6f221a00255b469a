/*
 * Tests the engine on word-processing documents: an OOXML package with core and custom parts, a
 * binary OLE2 document, and a package whose body and header link external images. Tests read
 * values by name, write and save, then reopen the same path on the same engine. One test then
 * writes back the values it just read and checks that saving leaves the file's bytes unchanged.
 */
using System;
using System.IO;
using static BcOfficeManaged.Tests.TestFiles;

namespace BcOfficeManaged.Tests
{
    public class WordTests
    {
        private const string MainType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";
        /// <summary>
        /// Holds a simple field and a field instruction run; the links test reuses this body and
        /// expects neither to appear among the references.
        /// </summary>
        private const string Body = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p>" +
            "<w:fldSimple w:instr=\" MERGEFIELD Name \"/><w:r><w:instrText> TOC \\o </w:instrText></w:r></w:p></w:body></w:document>";

        private static string Docx()
        {
            return Package("report.docx", "word/document.xml", MainType, Body,
                Core("<dc:title>Report</dc:title><dc:creator>Ann</dc:creator><cp:revision>4</cp:revision>" +
                    "<dcterms:created xsi:type=\"dcterms:W3CDTF\">2020-01-02T03:04:05Z</dcterms:created><cp:lastPrinted>2021-05-06T07:08:09Z</cp:lastPrinted>"),
                null,
                Custom(("Text", "lpwstr", "abc"), ("Count", "i4", "3"), ("Ratio", "r8", "1.5"), ("Done", "bool", "true"), ("Due", "filetime", "2022-03-04T05:06:07Z")));
        }

        [Fact]
        public void ReadsBuiltInAndCustomProperties()
        {
            BcOfficeEngine engine = PastLicence(Docx());
            var p = Read(engine, "Title", "Author", "RevisionNumber", "CreatedTime", "c:Text", "c:Count", "c:Ratio", "c:Done", "c:Due", "Unknown", "c:Missing");
            AssertProperty(p[0], "Report", PropertyTypes.Type_String);
            AssertProperty(p[1], "Ann", PropertyTypes.Type_String);
            // Here both the revision and the i4 Count read as ints.
            AssertProperty(p[2], 4, PropertyTypes.Type_Int);
            AssertProperty(p[3], Utc(2020, 1, 2, 3, 4, 5), PropertyTypes.Type_Date);
            AssertProperty(p[4], "abc", PropertyTypes.Type_String);
            AssertProperty(p[5], 3, PropertyTypes.Type_Int);
            AssertProperty(p[6], 1.5, PropertyTypes.Type_Double);
            AssertProperty(p[7], true, PropertyTypes.Type_Bool);
            AssertProperty(p[8], Utc(2022, 3, 4, 5, 6, 7), PropertyTypes.Type_Date);
            // Neither name exists in the document, so both read as invalid.
            Assert.False(p[9].IsValid);
            Assert.False(p[10].IsValid);
        }

        [Fact]
        public void WritesSavesAndLeavesUnchangedValuesClean()
        {
            string path = Docx();
            BcOfficeEngine engine = PastLicence(path);
            // Count is written as the string 12 and reads back as the int 12; Due and CreatedTime
            // are written as DateTimes.
            var written = Write(engine, ("Title", "Final"), ("c:Count", "12"), ("c:Due", Utc(2030, 1, 2)), ("CreatedTime", Utc(2019, 9, 8, 7, 6, 5)));
            Assert.All(written, p => Assert.True(p.IsValid));
            Assert.True(engine.GetIsDirty());
            // 12.7 has a fraction and cannot be stored in the int Count, and a missing custom
            // property is refused here, unlike in drawings.
            var refused = Write(engine, ("c:Count", "12.7"), ("c:Missing", "x"));
            Assert.All(refused, p => Assert.False(p.IsValid));
            // Two seconds of slack keep the range check passing if the saved time is rounded down
            // to whole seconds.
            DateTime beforeSave = DateTime.UtcNow.AddSeconds(-2);
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());

            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            var p = Read(engine, "Title", "c:Count", "c:Due", "CreatedTime", "LastPrinted", "LastSavedTime");
            AssertProperty(p[0], "Final", PropertyTypes.Type_String);
            AssertProperty(p[1], 12, PropertyTypes.Type_Int);
            AssertProperty(p[2], Utc(2030, 1, 2), PropertyTypes.Type_Date);
            AssertProperty(p[3], Utc(2019, 9, 8, 7, 6, 5), PropertyTypes.Type_Date);
            // LastPrinted was not written, so it keeps its value from the original core part.
            AssertProperty(p[4], Utc(2021, 5, 6, 7, 8, 9), PropertyTypes.Type_Date);
            // The save sets LastSavedTime itself, so it must fall between just before SaveDocument
            // and now.
            Assert.InRange((DateTime)p[5].PropertyValue, beforeSave, DateTime.UtcNow);

            byte[] saved = File.ReadAllBytes(path);
            IProperties again = engine.CreatePropertiesCollection();
            // The properties just read go straight into the new list, so every value written
            // equals the stored one.
            again.GetProperties().AddRange(p);
            Assert.Equal(OfficeResCode.Res_OK, engine.WriteProperties(again));
            // Writing values equal to the stored ones must leave the document clean.
            Assert.False(engine.GetIsDirty());
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());
            // Saving a clean document must leave the file's bytes identical.
            Assert.Equal(saved, File.ReadAllBytes(path));
        }

        [Fact]
        public void ReadsWritesAndSavesABinaryDocument()
        {
            string path = Ole("memo.doc", "WordDocument", "Memo", "Owner", "Bo");
            BcOfficeEngine engine = PastLicence(path);
            var p = Read(engine, "Title", "c:Owner", "HyperlinkBase");
            AssertProperty(p[0], "Memo", PropertyTypes.Type_String);
            AssertProperty(p[1], "Bo", PropertyTypes.Type_String);
            // Ole never set HyperlinkBase, so it reads as invalid.
            Assert.False(p[2].IsValid);
            // Ole created Owner, so this write replaces an existing custom entry.
            Write(engine, ("Title", "Memo 2"), ("c:Owner", "Cy"));
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());

            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            p = Read(engine, "Title", "c:Owner");
            AssertProperty(p[0], "Memo 2", PropertyTypes.Type_String);
            AssertProperty(p[1], "Cy", PropertyTypes.Type_String);
        }

        [Fact]
        public void ListsLinkedImagesOfTheBodyAndHeaders()
        {
            string path = Package("links.docx", "word/document.xml", MainType, Body, null, null, null,
                ("word/_rels/document.xml.rels", Rels(("image", @"C:\img\body.png", true), ("image", "media/image1.png", false), ("header", "header1.xml", false))),
                ("word/header1.xml", "<w:hdr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>"),
                ("word/_rels/header1.xml.rels", Rels(("image", @"\\server\img\head.png", true))),
                ("word/media/image1.png", "png"));
            BcOfficeEngine engine = PastLicence(path);
            // The expected references are the body's external image, then the header's external
            // image, found through the header's own relationships part; the internal media image
            // is left out.
            Assert.Equal(new[] { @"C:\img\body.png", @"\\server\img\head.png" }, engine.GetReferences(out OfficeResCode result));
            Assert.Equal(OfficeResCode.Res_OK, result);
        }
    }
}
