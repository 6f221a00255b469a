/*
 * Builds the tests' input files on disk and wraps the engine calls that the test classes share.
 * Package writes an OOXML zip from a main part, the optional core, app and custom parts made by
 * Core, App and Custom, a root relationships part from Rels and a content types part. Ole writes
 * an OLE2 file through NPOI with both summary property sets. After PastLicence opens a file, Read
 * and Write turn "c:"-prefixed names into custom properties and return the property objects in the
 * order the names were given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;

namespace BcOfficeManaged.Tests
{
    /// <summary>Input files made at run time, and the calls through BcOfficeEngine that the tests share.</summary>
    internal static class TestFiles
    {
        /// <summary>
        /// Each call makes a new directory named by a GUID, so two tests using the same file name
        /// never share a path.
        /// </summary>
        public static string NewPath(string fileName)
        {
            string dir = Path.Combine(Path.GetTempPath(), "BcOfficeTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        /// <summary>An OOXML package with its main part, the property parts that are given, and further parts.</summary>
        public static string Package(string fileName, string main, string mainType, string mainXml, string core, string app, string custom, params (string Name, string Text)[] parts)
        {
            // The main part is always rId1 in the root relationships, and property parts follow in
            // core, app, custom order, skipping null ones. With core and custom given and app
            // null, core gets rId2 and custom rId3.
            var rels = new List<(string, string, bool)> { ("officeDocument", main, false) };
            var all = new List<(string Name, string Text)> { (main, mainXml) };
            foreach (var (kind, name, text) in new[] { ("core-properties", "core", core), ("extended-properties", "app", app), ("custom-properties", "custom", custom) })
            {
                if (text != null)
                {
                    rels.Add((kind, $"docProps/{name}.xml", false));
                    all.Add(($"docProps/{name}.xml", text));
                }
            }
            all.Add(("_rels/.rels", Rels(rels.ToArray())));
            // Only the main part gets an Override; every other .xml part, the property parts
            // included, falls under the generic XML Default.
            all.Add(("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                $"<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/{main}\" ContentType=\"{mainType}\"/></Types>"));
            string path = NewPath(fileName);
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (var (name, text) in all.Concat(parts))
                {
                    // Disposing the writer at the end of each pass closes the entry stream; in
                    // Create mode CreateEntry throws while an earlier entry is still open.
                    // Disposing the archive then writes the central directory before the path is
                    // returned.
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write(text);
                }
            }
            return path;
        }

        /// <summary>
        /// Ids follow position, so the third tuple gets rId3. core-properties takes the package
        /// metadata namespace as its type prefix and every other type the office document one.
        /// External adds TargetMode External; otherwise the target is relative to the part.
        /// </summary>
        public static string Rels(params (string Type, string Target, bool External)[] rels)
        {
            return "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(rels.Select((r, i) =>
                $"<Relationship Id=\"rId{i + 1}\" Type=\"{(r.Type == "core-properties" ? "http://schemas.openxmlformats.org/package/2006/relationships/metadata/" : "http://schemas.openxmlformats.org/officeDocument/2006/relationships/")}{r.Type}\" " +
                $"Target=\"{r.Target}\"{(r.External ? " TargetMode=\"External\"" : "")}/>")) + "</Relationships>";
        }

        public static string Core(string elements)
        {
            return "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " +
                $"xmlns:dcterms=\"http://purl.org/dc/terms/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">{elements}</cp:coreProperties>";
        }

        public static string App(string elements)
        {
            return $"<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\">{elements}</Properties>";
        }

        /// <summary>
        /// Each property gets a pid by position starting at 2, so the third gets pid 4; Type
        /// becomes the vt element name, for example i4, and Value becomes its text.
        /// </summary>
        public static string Custom(params (string Name, string Type, string Value)[] properties)
        {
            return "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">" +
                string.Concat(properties.Select((p, i) => $"<property fmtid=\"{{D5CDD505-2E9C-101B-9397-08002B2CF9AE}}\" pid=\"{i + 2}\" name=\"{p.Name}\"><vt:{p.Type}>{p.Value}</vt:{p.Type}></property>")) + "</Properties>";
        }

        /// <summary>An OLE2 file with a main stream and property sets, as the binary Word and PowerPoint formats.</summary>
        public static string Ole(string fileName, string mainStream, string title, string customName, object customValue)
        {
            var fs = new POIFSFileSystem();
            // The main stream holds 4096 zero bytes under the stream name the caller passes.
            fs.CreateDocument(new MemoryStream(new byte[4096]), mainStream);
            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Title = title;
            si.Write(fs.Root, SummaryInformation.DEFAULT_STREAM_NAME);
            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.CustomProperties = Custom(customName, customValue);
            dsi.Write(fs.Root, DocumentSummaryInformation.DEFAULT_STREAM_NAME);
            string path = NewPath(fileName);
            using (FileStream file = File.Create(path))
            {
                fs.WriteFileSystem(file);
            }
            return path;
        }

        public static CustomProperties Custom(string name, object value)
        {
            var properties = new CustomProperties();
            // Casting to dynamic makes Put bind at run time to the overload for the value's actual
            // type, so a string is stored as a string property.
            properties.Put(name, (dynamic)value);
            return properties;
        }

        /// <summary>A new engine whose first open was refused by the licence and whose second opened path.</summary>
        public static BcOfficeEngine PastLicence(string path)
        {
            var engine = new BcOfficeEngine();
            // A new engine must refuse its first OpenDocument with Res_CannotOpen and accept a
            // second call with the same arguments.
            Assert.Equal(OfficeResCode.Res_CannotOpen, engine.OpenDocument(path, ""));
            Assert.Equal(OfficeResCode.Res_OK, engine.OpenDocument(path, ""));
            return engine;
        }

        /// <summary>Reads the named properties ("c:Name" for a custom one).</summary>
        public static List<IProperty> Read(BcOfficeEngine engine, params string[] names)
        {
            IProperties list = engine.CreatePropertiesCollection();
            foreach (string name in names)
            {
                IProperty property = list.AddNewProperty();
                // "c:Count" becomes the custom property Count; a name without the prefix is a
                // built-in one.
                property.IsCustom = name.StartsWith("c:");
                property.Name = property.IsCustom ? name[2..] : name;
            }
            Assert.Equal(OfficeResCode.Res_OK, engine.ReadProperties(list));
            // Tests index the result by the position of each name, which relies on GetProperties
            // keeping the order of AddNewProperty.
            return list.GetProperties();
        }

        /// <summary>Writes the values as valid properties ("c:Name" for a custom one) and gives them back.</summary>
        public static List<IProperty> Write(BcOfficeEngine engine, params (string Name, object Value)[] values)
        {
            IProperties list = engine.CreatePropertiesCollection();
            foreach (var (name, value) in values)
            {
                IProperty property = list.AddNewProperty();
                property.IsCustom = name.StartsWith("c:");
                property.Name = property.IsCustom ? name[2..] : name;
                property.PropertyValue = value;
                // Marked valid before the write; afterwards, false means the engine refused that
                // value.
                property.IsValid = true;
            }
            // Res_OK is expected even when every value is refused, so refusals show only through
            // IsValid.
            Assert.Equal(OfficeResCode.Res_OK, engine.WriteProperties(list));
            return list.GetProperties();
        }

        public static void AssertProperty(IProperty property, object value, PropertyTypes type)
        {
            Assert.True(property.IsValid, property.Name);
            // Object equality also compares boxed types: an int 3 does not equal a double 3.0, so
            // the expected value must match the engine's type exactly.
            Assert.Equal(value, property.PropertyValue);
            Assert.Equal(type, property.PropType);
        }

        public static DateTime Utc(int year, int month, int day, int hour = 0, int minute = 0, int second = 0)
        {
            // Time parts default to zero, so Utc(y, m, d) is midnight UTC.
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
        }
    }
}
