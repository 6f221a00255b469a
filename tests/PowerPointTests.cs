/*
 * Tests the engine on presentations built at run time: a macro-enabled OOXML deck with core, app
 * and custom property parts, a binary OLE2 deck, and a package whose slides carry external links.
 * Each test opens its file through PastLicence, then reads or writes properties by name. Write
 * tests save, then reopen the same path on the same engine and read again, which shows the values
 * reached the file and not only the engine's memory.
 */
using System.IO;
using System.IO.Compression;
using NPOI.POIFS.FileSystem;
using static BcOfficeManaged.Tests.TestFiles;

namespace BcOfficeManaged.Tests
{
    public class PowerPointTests
    {
        /// <summary>
        /// Content type of the main part; the write test looks for it in the saved content types
        /// part to show that saving kept it.
        /// </summary>
        private const string MacroType = "application/vnd.ms-powerpoint.presentation.macroEnabled.main+xml";
        /// <summary>
        /// Two slide ids point at rId1 and rId2; only the links test supplies a relationships part
        /// for this part, and its first two entries are slides.
        /// </summary>
        private const string Deck = "<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            "<p:sldIdLst><p:sldId id=\"256\" r:id=\"rId1\"/><p:sldId id=\"257\" r:id=\"rId2\"/></p:sldIdLst></p:presentation>";

        /// <summary>
        /// Each call makes a new file on its own path, so a test that saves never changes another
        /// test's input.
        /// </summary>
        private static string Pptm()
        {
            return Package("talk.pptm", "ppt/presentation.xml", MacroType, Deck,
                Core("<dc:title>Talk</dc:title><dc:creator>Ann</dc:creator><cp:revision>2</cp:revision>"),
                App("<Template>Plain.potx</Template><AppVersion>16.0000</AppVersion>"),
                Custom(("Text", "lpwstr", "abc"), ("Count", "i4", "3"), ("Ratio", "r8", "1.5")));
        }

        [Fact]
        public void ReadsBuiltInAndCustomProperties()
        {
            BcOfficeEngine engine = PastLicence(Pptm());
            // Author reads the creator element, while Template and AppVersion come from the app
            // part; the last two names exist in neither part.
            var p = Read(engine, "Author", "Title", "RevisionNumber", "Template", "AppVersion", "c:Text", "c:Count", "c:Ratio", "Unknown", "c:Missing");
            AssertProperty(p[0], "Ann", PropertyTypes.Type_String);
            AssertProperty(p[1], "Talk", PropertyTypes.Type_String);
            // The revision text must come back as a boxed int, since AssertProperty compares with
            // object equality and a double 2.0 would fail.
            AssertProperty(p[2], 2, PropertyTypes.Type_Int);
            AssertProperty(p[3], "Plain.potx", PropertyTypes.Type_String);
            AssertProperty(p[4], "16.0000", PropertyTypes.Type_String);
            AssertProperty(p[5], "abc", PropertyTypes.Type_String);
            AssertProperty(p[6], 3, PropertyTypes.Type_Int);
            AssertProperty(p[7], 1.5, PropertyTypes.Type_Double);
            Assert.False(p[8].IsValid);
            Assert.False(p[9].IsValid);
        }

        [Fact]
        public void WritesAndSavesKeepingTheMacroEnabledMainPart()
        {
            string path = Pptm();
            BcOfficeEngine engine = PastLicence(path);
            // RevisionNumber and Count are given as strings and read back after the save as ints;
            // LastSavedTime is given as a DateTime.
            var written = Write(engine, ("Author", "ANN"), ("RevisionNumber", "7"), ("c:Count", "7"), ("LastSavedTime", Utc(2023, 4, 5, 6, 7, 8)));
            Assert.All(written, p => Assert.True(p.IsValid));
            Assert.True(engine.GetIsDirty());
            // Text that is not a number for an int property, and any value for AppVersion, are
            // expected to be refused; refusal shows as IsValid false on the objects Write had
            // marked valid.
            var refused = Write(engine, ("c:Count", "abc"), ("AppVersion", "17.0"));
            Assert.All(refused, p => Assert.False(p.IsValid));
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());

            // Reopening on the same engine returns Res_OK at once, unlike the first open in
            // PastLicence.
            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            var p = Read(engine, "Author", "RevisionNumber", "c:Count", "AppVersion", "LastSavedTime");
            AssertProperty(p[0], "ANN", PropertyTypes.Type_String);
            AssertProperty(p[1], 7, PropertyTypes.Type_Int);
            AssertProperty(p[2], 7, PropertyTypes.Type_Int);
            // AppVersion keeps its original text, so the refused write did not reach the file.
            AssertProperty(p[3], "16.0000", PropertyTypes.Type_String);
            AssertProperty(p[4], Utc(2023, 4, 5, 6, 7, 8), PropertyTypes.Type_Date);
            using ZipArchive zip = ZipFile.OpenRead(path);
            Assert.Contains(MacroType, new StreamReader(zip.GetEntry("[Content_Types].xml").Open()).ReadToEnd());
        }

        [Fact]
        public void SavesABinaryPresentationInItsOwnFormat()
        {
            string path = Ole("slides.ppt", "PowerPoint Document", "Slides", "Owner", "Bo");
            BcOfficeEngine engine = PastLicence(path);
            Write(engine, ("Title", "Slides 2"));
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());
            // The saved file must still begin with an OLE2 header, so saving did not turn the
            // binary deck into a zip package.
            Assert.True(POIFSFileSystem.HasPOIFSHeader(File.ReadAllBytes(path)));
            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            AssertProperty(Read(engine, "Title")[0], "Slides 2", PropertyTypes.Type_String);
        }

        [Fact]
        public void ListsLinkedOleObjectsAndPictures()
        {
            string path = Package("links.pptx", "ppt/presentation.xml", "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml", Deck, null, null, null,
                ("ppt/_rels/presentation.xml.rels", Rels(("slide", "slides/slide1.xml", false), ("slide", "slides/slide2.xml", false))),
                ("ppt/slides/_rels/slide1.xml.rels", Rels(("image", "../media/image1.png", false))),
                ("ppt/slides/_rels/slide2.xml.rels", Rels(("oleObject", @"C:\data\sheet.xlsx", true), ("image", "../media/image2.png", false), ("image", @"C:\data\photo.jpg", true))));
            BcOfficeEngine engine = PastLicence(path);
            // Only the two external targets of slide 2 are expected, in their relationship order;
            // the internal images on both slides are left out.
            Assert.Equal(new[] { @"C:\data\sheet.xlsx", @"C:\data\photo.jpg" }, engine.GetReferences(out OfficeResCode result));
            Assert.Equal(OfficeResCode.Res_OK, result);
        }
    }
}
