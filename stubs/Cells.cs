// Stand-in for Aspose.Cells, not the library: only the members that src/CExcelProcess.cs calls, on the shared
// OfficeFile. Cells linked to custom properties are not rewritten (UpdateLinkedRange does nothing): that needs the
// spreadsheet engine, which this stand-in does not rebuild.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aspose.Cells.Drawing;
using Aspose.Cells.Properties;

namespace Aspose.Cells
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw OfficeFile.RefuseLicence(licenseName);
        }
    }

    public class Workbook : IDisposable
    {
        private OfficeFile m_File;

        public Workbook(string file)
        {
            m_File = new OfficeFile(file);
        }

        public BuiltInDocumentPropertyCollection BuiltInDocumentProperties => new BuiltInDocumentPropertyCollection(m_File);

        public CustomDocumentPropertyCollection CustomDocumentProperties => new CustomDocumentPropertyCollection(m_File);

        /// <summary>The sheets in workbook order; none in the binary format, whose links are not read.</summary>
        public IReadOnlyList<Worksheet> Worksheets
        {
            get
            {
                List<string> externalLinks = m_File.MainPartTargets("externalReference");
                return m_File.MainPartTargets("sheet").Where(p => p != null).Select(p => new Worksheet(m_File, p, externalLinks)).ToList();
            }
        }

        /// <summary>The format from the extension: ".xls" is the binary format, any other OOXML.</summary>
        public void Save(string fileName)
        {
            m_File.Save(fileName, string.Equals(Path.GetExtension(fileName), ".xls", StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
            m_File = null;
        }
    }

    public class Worksheet
    {
        internal Worksheet(OfficeFile file, string part, List<string> externalLinks)
        {
            List<OfficeFile.Rel> rels = file.Rels(part);
            Pictures = rels.Where(r => r.Kind == "drawing" && !r.External).SelectMany(d => file.Rels(d.Target))
                .Where(r => r.Kind == "image").Select(r => new Picture(r)).ToList();
            XDocument sheet = file.Xml(part);
            // An oleObject inside mc:AlternateContent appears in both its Choice and its Fallback; the Fallback is skipped.
            OleObjects = sheet == null ? new List<OleObject>() : sheet.Descendants(sheet.Root.Name.Namespace + "oleObject")
                .Where(e => !e.Ancestors().Any(a => a.Name.LocalName == "Fallback"))
                .Select(e => new OleObject(LinkOf(file, rels, externalLinks, e))).ToList();
        }

        public IReadOnlyList<Picture> Pictures { get; }

        public IReadOnlyList<OleObject> OleObjects { get; }

        /// <summary>
        /// The target of an OLE object's external data: its own relationship (r:id), or the first external relationship
        /// of the external-link part that its link attribute names ("[1]..."); null for an embedded object.
        /// </summary>
        private static string LinkOf(OfficeFile file, List<OfficeFile.Rel> rels, List<string> externalLinks, XElement ole)
        {
            string id = (string)ole.Attribute(OfficeFile.R + "id");
            Match index = Regex.Match((string)ole.Attribute("link") ?? string.Empty, @"^\[(\d+)\]");
            OfficeFile.Rel rel = null;
            if (id != null)
            {
                rel = rels.FirstOrDefault(r => r.Id == id);
            }
            else if (index.Success && int.Parse(index.Groups[1].Value) is int n && n >= 1 && n <= externalLinks.Count && externalLinks[n - 1] != null)
            {
                rel = file.Rels(externalLinks[n - 1]).FirstOrDefault(r => r.External);
            }
            return rel != null && rel.External ? rel.Target : null;
        }
    }
}

namespace Aspose.Cells.Drawing
{
    public class Picture
    {
        internal Picture(OfficeFile.Rel image)
        {
            IsLink = image.External;
            SourceFullName = image.External ? image.Target : string.Empty;
        }

        public bool IsLink { get; }

        public string SourceFullName { get; }
    }

    public class OleObject
    {
        internal OleObject(string link)
        {
            IsLink = link != null;
            ObjectSourceFullName = link ?? string.Empty;
        }

        public bool IsLink { get; }

        public string ObjectSourceFullName { get; }
    }
}

namespace Aspose.Cells.Properties
{
    /// <summary>In the order of OfficeFile.TypeIndex.</summary>
    public enum PropertyType
    {
        Boolean,
        DateTime,
        Double,
        Number,
        String
    }

    public class DocumentProperty
    {
        private readonly OfficeFile m_File;
        private readonly string m_Name;
        private readonly bool m_IsCustom;

        internal DocumentProperty(OfficeFile file, string name, bool isCustom)
        {
            m_File = file;
            m_Name = name;
            m_IsCustom = isCustom;
        }

        public PropertyType Type => (PropertyType)OfficeFile.TypeIndex(Value);

        public object Value
        {
            get => m_File.Get(m_Name, m_IsCustom);
            set => m_File.Set(m_Name, m_IsCustom, value);
        }
    }

    public class BuiltInDocumentPropertyCollection
    {
        private readonly OfficeFile m_File;

        internal BuiltInDocumentPropertyCollection(OfficeFile file)
        {
            m_File = file;
        }

        public DocumentProperty this[string name] => m_File.Has(name, false) ? new DocumentProperty(m_File, name, false) : null;

        public DateTime CreatedTime
        {
            get => (DateTime)m_File.Get("CreatedTime", false);
            set => m_File.Set("CreatedTime", false, value);
        }

        /// <summary>The application version: app.xml's AppVersion.</summary>
        public string DocumentVersion
        {
            get => (string)m_File.Get("AppVersion", false);
            set => m_File.Set("AppVersion", false, value);
        }
    }

    public class CustomDocumentPropertyCollection
    {
        private readonly OfficeFile m_File;

        internal CustomDocumentPropertyCollection(OfficeFile file)
        {
            m_File = file;
        }

        public DocumentProperty this[string name] => m_File.Has(name, true) ? new DocumentProperty(m_File, name, true) : null;

        /// <summary>Does nothing (see the top of this file).</summary>
        public void UpdateLinkedRange()
        {
        }
    }
}
