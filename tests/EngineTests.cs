/*
 * Checks how BcOfficeEngine routes files and manages them: which engine type each extension
 * selects, the result codes for missing, unsupported, unopened and damaged input, the licence
 * refusal on each engine's first open, and the copy used when a file is opened as another type.
 * Input files come from the shared TestFiles helpers. The first open on a fresh engine, or after
 * CloseAll, is refused for the licence, so a test that needs an open document opens the file
 * twice. The last test covers only how the property list turns values into text.
 */
using System;
using System.IO;
using static BcOfficeManaged.Tests.TestFiles;

namespace BcOfficeManaged.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// The engine is expected to put a copy here when a file is opened as another type, named
        /// with the requested extension: plan.tmp opened as .vsdx gives plan.vsdx.
        /// </summary>
        private static readonly string CopyFolder = Path.Combine(Path.GetTempPath(), "BCTemp\\Meridian");

        private static string Minimal(string fileName)
        {
            return Package(fileName, "main.xml", "application/xml", "<main/>", Core("<dc:title>Minimal</dc:title>"), null, null);
        }

        [Fact]
        public void RoutesEachExtensionToItsEngine()
        {
            var engine = new BcOfficeEngine();
            foreach (var (ext, type) in new[] {
                (".doc", AsposeEngineType.AsposeWordDoc), (".docx", AsposeEngineType.AsposeWordDoc), (".docm", AsposeEngineType.AsposeWordDoc),
                (".xls", AsposeEngineType.AsposeExcelDoc), (".xlsx", AsposeEngineType.AsposeExcelDoc), (".xlsm", AsposeEngineType.AsposeExcelDoc),
                (".ppt", AsposeEngineType.AsposePPDoc), (".pptx", AsposeEngineType.AsposePPDoc), (".pptm", AsposeEngineType.AsposePPDoc),
                (".vsdx", AsposeEngineType.AsposeVisioDoc), (".vsdm", AsposeEngineType.AsposeVisioDoc) })
            {
                foreach (string name in new[] { "file" + ext, "FILE" + ext.ToUpperInvariant() })
                {
                    // The result is not checked, because the first open on each engine is refused
                    // for the licence; even so, GetEngineType must already report the type. Each
                    // name is tried in lower and upper case.
                    engine.OpenDocument(Minimal(name), "");
                    Assert.Equal(type, engine.GetEngineType());
                }
            }
            Assert.Equal(OfficeResCode.Res_NotExist, engine.OpenDocument(NewPath("missing.docx"), ""));
            Assert.Equal(OfficeResCode.Res_NotExist, engine.OpenDocument("", ""));
            Assert.Equal(OfficeResCode.Res_NotSupported, engine.OpenDocument(Minimal("notes.txt"), ""));
            Assert.Equal(OfficeResCode.Res_NotSupported, engine.OpenDocument(Minimal("old.vsd"), ""));
            // A bare "vsdx" without its dot as the second argument is not supported, while ".vsdx"
            // with the dot opens plan.tmp as Visio in the copy test.
            Assert.Equal(OfficeResCode.Res_NotSupported, engine.OpenDocument(Minimal("plan.tmp"), "vsdx"));
        }

        [Fact]
        public void RefusesTheLicenceOnEachEnginesFirstOpenAgainAfterCloseAll()
        {
            var engine = new BcOfficeEngine();
            // The loop opens four engines and then Word again after CloseAll, which shows that the
            // refusal comes back after CloseAll and not only on a fresh engine.
            foreach (string name in new[] { "a.docx", "a.xlsx", "a.pptx", "a.vsdx", "b.docx" })
            {
                string path = Minimal(name);
                Assert.Equal(OfficeResCode.Res_CannotOpen, engine.OpenDocument(path, ""));
                Assert.Contains("Aspose.Total.NET.lic", engine.GetErrorDesc());
                Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
                engine.CloseAll();
            }
        }

        [Fact]
        public void WorksOnACopyForAnotherRealTypeAndNeverSavesIt()
        {
            string plan = Package("plan.tmp", "visio/document.xml", "application/vnd.ms-visio.drawing.main+xml", "<VisioDocument/>", Core("<dc:title>Floor</dc:title>"), null, null);
            string copy = Path.Combine(CopyFolder, "plan.vsdx");
            var engine = new BcOfficeEngine();
            engine.OpenDocument(plan, ".vsdx");
            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(plan, ".vsdx"));
            Assert.True(File.Exists(copy));
            AssertProperty(Read(engine, "Title")[0], "Floor", PropertyTypes.Type_String);
            Write(engine, ("Title", "Changed"));
            // A copy is never saved, even after a write, and CloseDocument deletes it; the first
            // open above was the licence refusal.
            Assert.Equal(OfficeResCode.Res_CannotSave, engine.SaveDocument());
            engine.CloseDocument();
            Assert.False(File.Exists(copy));

            string docx = Minimal("memo.docx");
            engine.OpenDocument(docx, ".doc");
            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(docx, ".doc"));
            Write(engine, ("Title", "Changed"));
            Assert.Equal(OfficeResCode.Res_CannotSave, engine.SaveDocument());
            Assert.False(File.Exists(Path.Combine(CopyFolder, "memo.doc")));
        }

        [Fact]
        public void ReportsADamagedFileAfterTheLicence()
        {
            BcOfficeEngine engine = PastLicence(Minimal("good.docx"));
            string damaged = NewPath("damaged.docx");
            File.WriteAllText(damaged, "plain text, not a document");
            Assert.Equal(OfficeResCode.Res_CannotOpen, engine.OpenDocument(damaged, ""));
            // The error text must name the damaged file, which tells this CannotOpen apart from
            // the licence refusal, whose text names the licence file.
            Assert.Contains("damaged.docx", engine.GetErrorDesc());
        }

        [Fact]
        public void AnswersNotOpenedBeforeAnyOpen()
        {
            var engine = new BcOfficeEngine();
            // The list can be made before any open. Every call that needs a document answers
            // NotOpened, and GetReferences returns null and passes the code back through its out
            // argument.
            IProperties list = engine.CreatePropertiesCollection();
            Assert.Equal(OfficeResCode.Res_NotOpened, engine.ReadProperties(list));
            Assert.Equal(OfficeResCode.Res_NotOpened, engine.WriteProperties(list));
            Assert.Equal(OfficeResCode.Res_NotOpened, engine.SaveDocument());
            Assert.Null(engine.GetReferences(out OfficeResCode result));
            Assert.Equal(OfficeResCode.Res_NotOpened, result);
        }

        [Fact]
        public void ConvertsValuesToStrings()
        {
            IProperties list = new BcOfficeEngine().CreatePropertiesCollection();
            IProperty property = list.AddNewProperty();
            property.PropType = PropertyTypes.Type_Date;
            property.PropertyValue = Utc(2024, 2, 3);
            list.DateTimeFormat = "yyyy-MM-dd";
            Assert.Equal("2024-02-03", list.ConvertValueToString(property));
            // A lone "%" is not a valid .NET format string, so formatting the date with it fails
            // and Convert.ToString's default text is expected instead. A value that is not a date
            // comes back as its own text, and null comes back as an empty string.
            list.DateTimeFormat = "%";
            Assert.Equal(Convert.ToString(property.PropertyValue), list.ConvertValueToString(property));
            list.DateTimeFormat = "yyyy";
            property.PropertyValue = "no date";
            Assert.Equal("no date", list.ConvertValueToString(property));
            property.PropertyValue = null;
            Assert.Equal("", list.ConvertValueToString(property));
        }
    }
}
