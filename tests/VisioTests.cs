/*
 * Tests the engine on OOXML drawings that have core and custom property parts but no app part.
 * Unlike the other formats, custom names match regardless of case, an i4 custom value reads as a
 * double, and a custom entry named BuildNumberCreated is reported as a built-in property.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using static BcOfficeManaged.Tests.TestFiles;

namespace BcOfficeManaged.Tests
{
    public class VisioTests
    {
        private const string MacroType = "application/vnd.ms-visio.drawing.macroEnabled.main+xml";

        /// <summary>
        /// The bool custom value is stored as 1, and one lpwstr entry is named BuildNumberCreated.
        /// </summary>
        private static string Drawing(string fileName, string mainType)
        {
            return Package(fileName, "visio/document.xml", mainType, "<VisioDocument xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\"/>",
                Core("<dc:title>Floor</dc:title><dc:creator>Ann</dc:creator><dc:description>Ground floor</dc:description><dc:language>en-GB</dc:language>" +
                    "<dcterms:created xsi:type=\"dcterms:W3CDTF\">2020-01-02T03:04:05Z</dcterms:created>"),
                null,
                Custom(("Text", "lpwstr", "abc"), ("Rooms", "i4", "3"), ("Done", "bool", "1"), ("Due", "filetime", "2022-03-04T05:06:07Z"), ("BuildNumberCreated", "lpwstr", "1234")));
        }

        [Fact]
        public void ReadsBuiltInAndCustomPropertiesAndListsNoReferences()
        {
            BcOfficeEngine engine = PastLicence(Drawing("floor.vsdx", "application/vnd.ms-visio.drawing.main+xml"));
            // Creator and Description are the built-in names here; c:TEXT differs only in case
            // from the stored Text.
            var p = Read(engine, "Creator", "Description", "Title", "Language", "CreatedTime", "BuildNumberCreated", "c:TEXT", "c:Rooms", "c:Done", "c:Due", "c:BuildNumberCreated", "Comments");
            AssertProperty(p[0], "Ann", PropertyTypes.Type_String);
            AssertProperty(p[1], "Ground floor", PropertyTypes.Type_String);
            AssertProperty(p[2], "Floor", PropertyTypes.Type_String);
            AssertProperty(p[3], "en-GB", PropertyTypes.Type_String);
            AssertProperty(p[4], Utc(2020, 1, 2, 3, 4, 5), PropertyTypes.Type_Date);
            // This value comes from the custom entry of that name, while c:BuildNumberCreated
            // below reads as invalid.
            AssertProperty(p[5], "1234", PropertyTypes.Type_String);
            AssertProperty(p[6], "abc", PropertyTypes.Type_String);
            // The i4 value 3 reads as the double 3.0.
            AssertProperty(p[7], 3.0, PropertyTypes.Type_Double);
            AssertProperty(p[8], true, PropertyTypes.Type_Bool);
            AssertProperty(p[9], Utc(2022, 3, 4, 5, 6, 7), PropertyTypes.Type_Date);
            Assert.False(p[10].IsValid);
            Assert.False(p[11].IsValid);
            // A drawing with no external relationships gives an empty list together with Res_OK.
            Assert.Empty(engine.GetReferences(out OfficeResCode result));
            Assert.Equal(OfficeResCode.Res_OK, result);
        }

        [Fact]
        public void WritesAndSavesKeepingTheMacroEnabledMainPart()
        {
            string path = Drawing("floor.vsdm", MacroType);
            BcOfficeEngine engine = PastLicence(path);
            // A write to a custom property that does not exist is reported valid but leaves the
            // document clean, and the later read shows it was not added.
            Assert.True(Write(engine, ("c:Missing", "x"))[0].IsValid);
            Assert.False(engine.GetIsDirty());
            // 2.5 is formatted with the current culture, so the decimal separator can be a comma;
            // c:text in lower case updates the stored Text.
            var written = Write(engine, ("Description", "First floor"), ("LastPrinted", Utc(2023, 4, 5, 6, 7, 8)), ("c:Rooms", 2.5.ToString(CultureInfo.CurrentCulture)), ("c:text", "new"));
            Assert.All(written, p => Assert.True(p.IsValid));
            Assert.True(engine.GetIsDirty());
            Assert.Equal(OfficeResCode.Res_OK, engine.SaveDocument());

            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            var p = Read(engine, "Description", "LastPrinted", "c:Rooms", "c:Text", "c:Missing");
            AssertProperty(p[0], "First floor", PropertyTypes.Type_String);
            AssertProperty(p[1], Utc(2023, 4, 5, 6, 7, 8), PropertyTypes.Type_Date);
            // The culture-formatted string reads back as the double 2.5.
            AssertProperty(p[2], 2.5, PropertyTypes.Type_Double);
            AssertProperty(p[3], "new", PropertyTypes.Type_String);
            Assert.False(p[4].IsValid);
            using ZipArchive zip = ZipFile.OpenRead(path);
            Assert.Contains(MacroType, new StreamReader(zip.GetEntry("[Content_Types].xml").Open()).ReadToEnd());
        }
    }
}
