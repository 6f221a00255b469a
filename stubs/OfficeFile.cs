// Stand-in for the Aspose libraries (Words, Cells, Slides, Diagram), not the libraries: the one document class
// that the four share. A file is read whole into memory and written back only by Save. OOXML packages keep their
// property parts (docProps/core.xml, app.xml, custom.xml) as XML and every other part unchanged; the binary formats
// (OLE2) keep their SummaryInformation and DocumentSummaryInformation through NPOI, and the rest unchanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;

namespace Aspose
{
    internal sealed class OfficeFile
    {
        private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace DcTerms = "http://purl.org/dc/terms/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace App = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
        private static readonly XNamespace Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace Vt = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
        private static readonly XNamespace PackageRels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal sealed record Rel(string Id, string Kind, string Target, bool External);

        // The property parts, by the last segment of their relationship type.
        private static readonly Dictionary<string, (string RelType, string Name, XName Root, string ContentType)> s_Parts = new()
        {
            ["core-properties"] = (PackageRels.NamespaceName + "/metadata/core-properties", "docProps/core.xml", Cp + "coreProperties", "application/vnd.openxmlformats-package.core-properties+xml"),
            ["extended-properties"] = (R.NamespaceName + "/extended-properties", "docProps/app.xml", App + "Properties", "application/vnd.openxmlformats-officedocument.extended-properties+xml"),
            ["custom-properties"] = (R.NamespaceName + "/custom-properties", "docProps/custom.xml", Custom + "Properties", "application/vnd.openxmlformats-officedocument.custom-properties+xml"),
        };

        // A built-in property: its OOXML part and element, its type as a custom.xml tag (text, integer or date), and its
        // NPOI member ("SI." SummaryInformation, "DSI." DocumentSummaryInformation; null: the binary format has no place).
        private sealed record BuiltIn(string Part, XName Element, string Binary, string Tag = "lpwstr");
        private static readonly Dictionary<string, BuiltIn> s_BuiltIns = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Title"] = new("core-properties", Dc + "title", "SI.Title"),
            ["Subject"] = new("core-properties", Dc + "subject", "SI.Subject"),
            ["Keywords"] = new("core-properties", Cp + "keywords", "SI.Keywords"),
            ["Author"] = new("core-properties", Dc + "creator", "SI.Author"),
            ["Comments"] = new("core-properties", Dc + "description", "SI.Comments"),
            ["LastSavedBy"] = new("core-properties", Cp + "lastModifiedBy", "SI.LastAuthor"),
            ["RevisionNumber"] = new("core-properties", Cp + "revision", "SI.RevNumber", "i4"),
            ["CreatedTime"] = new("core-properties", DcTerms + "created", "SI.CreateDateTime", "filetime"),
            ["LastSavedTime"] = new("core-properties", DcTerms + "modified", "SI.LastSaveDateTime", "filetime"),
            ["LastPrinted"] = new("core-properties", Cp + "lastPrinted", "SI.LastPrinted", "filetime"),
            ["Template"] = new("extended-properties", App + "Template", "SI.Template"),
            ["NameOfApplication"] = new("extended-properties", App + "Application", "SI.ApplicationName"),
            ["Category"] = new("core-properties", Cp + "category", "DSI.Category"),
            ["ContentStatus"] = new("core-properties", Cp + "contentStatus", "DSI.ContentStatus"),
            ["ContentType"] = new("core-properties", Cp + "contentType", "DSI.ContentType"),
            ["Language"] = new("core-properties", Dc + "language", "DSI.Language"),
            ["Company"] = new("extended-properties", App + "Company", "DSI.Company"),
            ["Manager"] = new("extended-properties", App + "Manager", "DSI.Manager"),
            ["PresentationFormat"] = new("extended-properties", App + "PresentationFormat", "DSI.PresentationFormat"),
            ["HyperlinkBase"] = new("extended-properties", App + "HyperlinkBase", null),
            ["AppVersion"] = new("extended-properties", App + "AppVersion", "DSI.DocumentVersion"),
        };

        private readonly OrderedDictionary<string, byte[]> m_Entries;
        private readonly Dictionary<string, (string Name, XDocument Doc)> m_Props = new();
        private readonly POIFSFileSystem m_Fs;
        private SummaryInformation m_Si;
        private DocumentSummaryInformation m_Dsi;

        internal OfficeFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            bool binary = data.Length >= 8 && POIFSFileSystem.HasPOIFSHeader(data);
            // Only OLE2 compound files and zip packages pass. Other inputs that the Aspose
            // libraries open, such as RTF, HTML or CSV, are refused here with
            // InvalidDataException.
            if (!binary && !(data.Length >= 4 && data[0] == 'P' && data[1] == 'K' && data[2] == 3 && data[3] == 4))
            {
                throw new InvalidDataException($"{Path.GetFileName(path)} is neither an OOXML package nor an OLE2 compound file.");
            }
            try
            {
                if (binary)
                {
                    m_Fs = new POIFSFileSystem(new MemoryStream(data));
                    m_Si = ReadSet(SummaryInformation.DEFAULT_STREAM_NAME) as SummaryInformation;
                    m_Dsi = ReadSet(DocumentSummaryInformation.DEFAULT_STREAM_NAME) as DocumentSummaryInformation;
                    return;
                }
                m_Entries = new OrderedDictionary<string, byte[]>();
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        using Stream stream = entry.Open();
                        var copy = new MemoryStream();
                        stream.CopyTo(copy);
                        m_Entries[entry.FullName] = copy.ToArray();
                    }
                }
                if (!m_Entries.ContainsKey("[Content_Types].xml"))
                {
                    throw new InvalidDataException("it has no [Content_Types].xml");
                }
                foreach (string kind in s_Parts.Keys)
                {
                    Part(kind, false);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"{Path.GetFileName(path)} is damaged: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// This gives the License stubs their error, so no licence ever applies. The Aspose
        /// libraries accept a valid licence file and throw only for one they cannot find or
        /// validate.
        /// </summary>
        internal static Exception RefuseLicence(string licenseName)
        {
            return new InvalidOperationException($"The licence file {licenseName} was refused: this stand-in accepts no licence.");
        }

        internal bool IsBinary => m_Fs != null;

        private PropertySet ReadSet(string name)
        {
            return m_Fs.Root.HasEntry(name) ? PropertySetFactory.Create(m_Fs.Root, name) : null;
        }

        internal XDocument Xml(string part)
        {
            return m_Entries != null && part != null && m_Entries.TryGetValue(part, out byte[] bytes) ? XDocument.Load(new MemoryStream(bytes)) : null;
        }

        /// <summary>The relationships of a part ("" for the package), internal targets resolved to part names.</summary>
        internal List<Rel> Rels(string part)
        {
            int slash = part.LastIndexOf('/');
            string dir = slash < 0 ? string.Empty : part[..slash];
            XDocument rels = Xml((slash < 0 ? string.Empty : dir + "/") + "_rels/" + part[(slash + 1)..] + ".rels");
            if (rels == null)
            {
                return new List<Rel>();
            }
            return rels.Root.Elements(PackageRels + "Relationship").Select(r =>
            {
                string type = (string)r.Attribute("Type") ?? string.Empty;
                string target = (string)r.Attribute("Target") ?? string.Empty;
                bool external = (string)r.Attribute("TargetMode") == "External";
                return new Rel((string)r.Attribute("Id"), type[(type.LastIndexOf('/') + 1)..], external ? target : Resolve(dir, target), external);
            }).ToList();
        }

        internal string MainPart => Rels(string.Empty).FirstOrDefault(r => r.Kind == "officeDocument" && !r.External)?.Target;

        /// <summary>
        /// The targets that the main part's elements of this local name point to by r:id, in document order; null where
        /// the relationship is missing. Empty for the binary formats.
        /// </summary>
        internal List<string> MainPartTargets(string localName)
        {
            string main = MainPart;
            XDocument doc = Xml(main);
            if (doc == null)
            {
                return new List<string>();
            }
            List<Rel> rels = Rels(main);
            return doc.Descendants(doc.Root.Name.Namespace + localName)
                .Select(e => rels.FirstOrDefault(r => r.Id == (string)e.Attribute(R + "id"))?.Target).ToList();
        }

        private static string Resolve(string dir, string target)
        {
            var segments = target.StartsWith('/') ? new List<string>() : dir.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string segment in target.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == ".." && segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
                else if (segment != "." && segment != "..")
                {
                    segments.Add(segment);
                }
            }
            return string.Join("/", segments);
        }

        /// <summary>A property part, read on first use; a missing one is made only when create is set.</summary>
        private XDocument Part(string kind, bool create)
        {
            if (!m_Props.TryGetValue(kind, out var part))
            {
                string name = Rels(string.Empty).FirstOrDefault(r => r.Kind == kind && !r.External)?.Target;
                XDocument doc = Xml(name);
                if (doc == null && !create)
                {
                    return null;
                }
                doc ??= new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement(s_Parts[kind].Root,
                    new XAttribute(XNamespace.Xmlns + "cp", Cp), new XAttribute(XNamespace.Xmlns + "dc", Dc),
                    new XAttribute(XNamespace.Xmlns + "dcterms", DcTerms), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                    new XAttribute(XNamespace.Xmlns + "vt", Vt)));
                m_Props[kind] = part = (name ?? s_Parts[kind].Name, doc);
            }
            return part.Doc;
        }

        internal IEnumerable<string> CustomNames()
        {
            if (IsBinary)
            {
                return m_Dsi?.CustomProperties?.NameSet().Cast<string>() ?? Enumerable.Empty<string>();
            }
            return Part("custom-properties", false)?.Root.Elements(Custom + "property").Select(p => (string)p.Attribute("name")) ?? Enumerable.Empty<string>();
        }

        private string CustomName(string name)
        {
            return CustomNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        private XElement CustomElement(string name)
        {
            return Part("custom-properties", false)?.Root.Elements(Custom + "property").FirstOrDefault(p => (string)p.Attribute("name") == name);
        }

        /// <summary>Whether a name gives a property: a known built-in name that the format has a place for, or a custom one.</summary>
        internal bool Has(string name, bool custom)
        {
            return custom ? CustomName(name) != null : s_BuiltIns.TryGetValue(name, out BuiltIn builtIn) && (!IsBinary || builtIn.Binary != null);
        }

        /// <summary>
        /// The value as text, int, double, bool or a UTC date; an absent built-in value is empty text, 0 or
        /// DateTime.MinValue. Null where Has is false.
        /// </summary>
        internal object Get(string name, bool custom)
        {
            if (custom)
            {
                string stored = CustomName(name);
                if (stored == null)
                {
                    return null;
                }
                if (IsBinary)
                {
                    object value = m_Dsi.CustomProperties[stored];
                    return value is DateTime date ? date.ToUniversalTime() : value;
                }
                XElement typed = CustomElement(stored).Elements().FirstOrDefault();
                return FromText(typed?.Name.LocalName, typed?.Value ?? string.Empty);
            }
            if (!Has(name, false))
            {
                return null;
            }
            BuiltIn builtIn = s_BuiltIns[name];
            string text;
            if (IsBinary)
            {
                object set = builtIn.Binary.StartsWith("SI.") ? m_Si : m_Dsi;
                object value = set?.GetType().GetProperty(builtIn.Binary[(builtIn.Binary.IndexOf('.') + 1)..]).GetValue(set);
                text = value == null ? string.Empty : ToText(value).Text;
            }
            else
            {
                text = Part(builtIn.Part, false)?.Root.Element(builtIn.Element)?.Value ?? string.Empty;
            }
            return FromText(builtIn.Tag, text);
        }

        /// <summary>
        /// Writes a value: a built-in one in its own type, a custom one in the type of the value given (callers
        /// convert first). A missing custom property, or property part, is made.
        /// </summary>
        internal void Set(string name, bool custom, object value)
        {
            if (custom)
            {
                string stored = CustomName(name) ?? name;
                if (IsBinary)
                {
                    m_Dsi ??= PropertySetFactory.CreateDocumentSummaryInformation();
                    CustomProperties properties = m_Dsi.CustomProperties ?? new CustomProperties();
                    switch (value)
                    {
                        case int number: properties.Put(stored, number); break;
                        case double real: properties.Put(stored, real); break;
                        case bool flag: properties.Put(stored, flag); break;
                        case DateTime date: properties.Put(stored, ToUtc(date)); break;
                        default: properties.Put(stored, Convert.ToString(value, Inv)); break;
                    }
                    m_Dsi.CustomProperties = properties;
                    return;
                }
                XElement root = Part("custom-properties", true).Root;
                XElement property = CustomElement(stored);
                if (property == null)
                {
                    int pid = root.Elements(Custom + "property").Select(p => (int?)p.Attribute("pid") ?? 1).DefaultIfEmpty(1).Max() + 1;
                    root.Add(property = new XElement(Custom + "property", new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
                        new XAttribute("pid", pid), new XAttribute("name", stored)));
                }
                var (tag, text) = ToText(value);
                property.ReplaceNodes(new XElement(Vt + tag, text));
                return;
            }
            if (!s_BuiltIns.TryGetValue(name, out BuiltIn builtIn))
            {
                throw new ArgumentException($"{name} is not a built-in document property.");
            }
            value = Convert.ChangeType(value, builtIn.Tag == "i4" ? typeof(int) : builtIn.Tag == "filetime" ? typeof(DateTime) : typeof(string), Inv);
            if (IsBinary)
            {
                if (builtIn.Binary == null)
                {
                    throw new NotSupportedException($"The binary format has no place for {name}.");
                }
                object set = builtIn.Binary.StartsWith("SI.")
                    ? m_Si ??= PropertySetFactory.CreateSummaryInformation()
                    : m_Dsi ??= PropertySetFactory.CreateDocumentSummaryInformation();
                PropertyInfo member = set.GetType().GetProperty(builtIn.Binary[(builtIn.Binary.IndexOf('.') + 1)..]);
                member.SetValue(set, member.PropertyType == typeof(string) ? ToText(value).Text : ToUtc((DateTime)value));
                return;
            }
            XElement parent = Part(builtIn.Part, true).Root;
            XElement element = parent.Element(builtIn.Element);
            if (element == null)
            {
                parent.Add(element = new XElement(builtIn.Element));
                if (builtIn.Element.Namespace == DcTerms)
                {
                    if (parent.GetPrefixOfNamespace(DcTerms) == null)
                    {
                        parent.Add(new XAttribute(XNamespace.Xmlns + "dcterms", DcTerms));
                    }
                    element.Add(new XAttribute(Xsi + "type", "dcterms:W3CDTF"));
                }
            }
            element.Value = ToText(value).Text;
        }

        internal static DateTime ToUtc(DateTime date)
        {
            return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        /// <summary>The order of the libraries' PropertyType enums: Boolean, DateTime, Double, Number, String.</summary>
        internal static int TypeIndex(object value)
        {
            return value switch { bool => 0, DateTime => 1, double => 2, int => 3, _ => 4 };
        }

        private static (string Tag, string Text) ToText(object value)
        {
            return value switch
            {
                int number => ("i4", number.ToString(Inv)),
                double real => ("r8", real.ToString("R", Inv)),
                bool flag => ("bool", flag ? "true" : "false"),
                DateTime date => ("filetime", ToUtc(date).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv)),
                _ => ("lpwstr", Convert.ToString(value, Inv)),
            };
        }

        private static object FromText(string tag, string text)
        {
            return tag switch
            {
                "i4" or "int" => int.TryParse(text, NumberStyles.Integer, Inv, out int number) ? number : 0,
                "r8" or "r4" => double.TryParse(text, NumberStyles.Float, Inv, out double real) ? real : 0.0,
                "bool" => text == "true" || text == "1",
                "filetime" or "date" => DateTime.TryParse(text, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date) ? date : DateTime.MinValue,
                _ => text,
            };
        }

        /// <summary>Writes the document to path in the family that it was read in; the other family throws.</summary>
        internal void Save(string path, bool binary)
        {
            // The Aspose libraries convert on save, so that, for example, a workbook read as .xlsx
            // can be saved as .xls. Here a document can only be written in the family it was read
            // in.
            if (binary != IsBinary)
            {
                throw new NotSupportedException($"This stand-in does not convert between the binary and the OOXML formats ({Path.GetFileName(path)}).");
            }
            var output = new MemoryStream();
            if (IsBinary)
            {
                m_Si?.Write(m_Fs.Root, SummaryInformation.DEFAULT_STREAM_NAME);
                m_Dsi?.Write(m_Fs.Root, DocumentSummaryInformation.DEFAULT_STREAM_NAME);
                m_Fs.WriteFileSystem(output);
            }
            else
            {
                foreach (var (kind, part) in m_Props)
                {
                    if (!m_Entries.ContainsKey(part.Name))
                    {
                        AddPart(kind, part.Name);
                    }
                    m_Entries[part.Name] = Bytes(part.Doc);
                }
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    foreach (var (name, bytes) in m_Entries)
                    {
                        using Stream stream = zip.CreateEntry(name).Open();
                        stream.Write(bytes);
                    }
                }
            }
            File.WriteAllBytes(path, output.ToArray());
        }

        /// <summary>Registers a new property part with the package's relationships and content types.</summary>
        private void AddPart(string kind, string name)
        {
            if (!Rels(string.Empty).Any(r => r.Kind == kind))
            {
                XDocument rels = Xml("_rels/.rels") ?? new XDocument(new XElement(PackageRels + "Relationships"));
                int id = 1;
                while (rels.Root.Elements().Any(r => (string)r.Attribute("Id") == "rId" + id))
                {
                    id++;
                }
                rels.Root.Add(new XElement(PackageRels + "Relationship", new XAttribute("Id", "rId" + id),
                    new XAttribute("Type", s_Parts[kind].RelType), new XAttribute("Target", name)));
                m_Entries["_rels/.rels"] = Bytes(rels);
            }
            XDocument types = Xml("[Content_Types].xml");
            types.Root.Add(new XElement(ContentTypes + "Override", new XAttribute("PartName", "/" + name), new XAttribute("ContentType", s_Parts[kind].ContentType)));
            m_Entries["[Content_Types].xml"] = Bytes(types);
        }

        private static byte[] Bytes(XDocument doc)
        {
            var stream = new MemoryStream();
            doc.Save(stream, SaveOptions.DisableFormatting);
            return stream.ToArray();
        }
    }
}
