// Stand-in for Aspose.Words, not the library: only the members that src/CWordProcess.cs calls, on the shared
// OfficeFile. Fields are listed but not computed: Field.Update leaves the result as it is, since computing results
// needs the layout engine, which this stand-in does not rebuild.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Fields;
using Aspose.Words.Properties;

namespace Aspose.Words
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            // SetLicense throws on every call, whatever the name, with the exception that
            // OfficeFile.RefuseLicence gives; the library applies a licence file when it finds a
            // valid one.
            throw OfficeFile.RefuseLicence(licenseName);
        }
    }

    public enum NodeType
    {
        Shape
    }

    public class Node
    {
    }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> m_Nodes;

        internal NodeCollection(IEnumerable<Node> nodes)
        {
            m_Nodes = nodes.ToList();
        }

        public IEnumerator<Node> GetEnumerator() => m_Nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Range
    {
        internal Range(IEnumerable<Field> fields)
        {
            Fields = fields.ToList();
        }

        public IReadOnlyList<Field> Fields { get; }
    }

    public class Document
    {
        private readonly OfficeFile m_File;

        public Document(string fileName)
        {
            m_File = new OfficeFile(fileName);
        }

        public BuiltInDocumentProperties BuiltInDocumentProperties => new BuiltInDocumentProperties(m_File);

        public CustomDocumentProperties CustomDocumentProperties => new CustomDocumentProperties(m_File);

        /// <summary>
        /// Shapes are the only nodes kept, and every search is deep: a Shape for each image relationship of the main
        /// document part and of its headers and footers.
        /// </summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            string main = m_File.MainPart;
            var parts = new List<string>();
            if (main != null)
            {
                parts.Add(main);
                parts.AddRange(m_File.Rels(main).Where(r => !r.External && (r.Kind == "header" || r.Kind == "footer")).Select(r => r.Target));
            }
            return new NodeCollection(parts.SelectMany(m_File.Rels).Where(r => r.Kind == "image").Select(r => new Shape(r)));
        }

        /// <summary>The fields of the main document part: each w:fldSimple and w:instrText.</summary>
        public Range Range
        {
            get
            {
                XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                XDocument doc = m_File.Xml(m_File.MainPart);
                IEnumerable<XElement> codes = doc?.Descendants().Where(e => e.Name == w + "fldSimple" || e.Name == w + "instrText") ?? Enumerable.Empty<XElement>();
                return new Range(codes.Select(e => new Field((string)e.Attribute(w + "instr") ?? e.Value)));
            }
        }

        public void Save(string fileName, Saving.SaveOptions saveOptions)
        {
            if (saveOptions.UpdateLastSavedTimeProperty)
            {
                m_File.Set("LastSavedTime", false, DateTime.UtcNow);
            }
            if (saveOptions.UpdateLastPrintedProperty)
            {
                m_File.Set("LastPrinted", false, DateTime.UtcNow);
            }
            m_File.Save(fileName, saveOptions.Binary);
        }
    }
}

namespace Aspose.Words.Drawing
{
    public class Shape : Node
    {
        internal Shape(OfficeFile.Rel image)
        {
            ImageData = new ImageData(image);
        }

        /// <summary>
        /// IsImage is always true here, because every Shape is built from an image relationship; in
        /// the library it is true only for shapes that hold an image.
        /// </summary>
        public bool IsImage => true;

        public ImageData ImageData { get; }
    }

    public class ImageData
    {
        internal ImageData(OfficeFile.Rel image)
        {
            IsLink = image.External;
            SourceFullName = image.External ? image.Target : string.Empty;
        }

        public bool IsLink { get; }

        public string SourceFullName { get; }
    }
}

namespace Aspose.Words.Fields
{
    public enum FieldType
    {
        FieldMergeField,
        FieldTOC,
        FieldOther
    }

    public class Field
    {
        internal Field(string code)
        {
            string word = code.Trim().Split(' ')[0].ToUpperInvariant();
            Type = word == "MERGEFIELD" ? FieldType.FieldMergeField : word == "TOC" ? FieldType.FieldTOC : FieldType.FieldOther;
        }

        public FieldType Type { get; }

        /// <summary>Leaves the field's result as it is (see the top of this file).</summary>
        public void Update()
        {
        }
    }
}

namespace Aspose.Words.Properties
{
    /// <summary>In the order of OfficeFile.TypeIndex.</summary>
    public enum PropertyType
    {
        /// <summary>
        /// This enum has only these five members; the library's PropertyType has further members,
        /// such as ByteArray and Other.
        /// </summary>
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

    public class BuiltInDocumentProperties
    {
        private readonly OfficeFile m_File;

        internal BuiltInDocumentProperties(OfficeFile file)
        {
            m_File = file;
        }

        public DocumentProperty this[string name] => m_File.Has(name, false) ? new DocumentProperty(m_File, name, false) : null;

        public DateTime CreatedTime
        {
            get => (DateTime)m_File.Get("CreatedTime", false);
            set => m_File.Set("CreatedTime", false, value);
        }
    }

    public class CustomDocumentProperties
    {
        private readonly OfficeFile m_File;

        internal CustomDocumentProperties(OfficeFile file)
        {
            m_File = file;
        }

        public DocumentProperty this[string name] => m_File.Has(name, true) ? new DocumentProperty(m_File, name, true) : null;
    }
}

namespace Aspose.Words.Saving
{
    public class SaveOptions
    {
        internal bool Binary { get; private init; }

        /// <summary>The format from the extension: ".doc" is the binary format, any other OOXML.</summary>
        public static SaveOptions CreateSaveOptions(string fileName)
        {
            return new SaveOptions { Binary = string.Equals(Path.GetExtension(fileName), ".doc", StringComparison.OrdinalIgnoreCase) };
        }

        public bool UpdateFields { get; set; } = true;

        public bool UpdateLastPrintedProperty { get; set; }

        public bool UpdateLastSavedTimeProperty { get; set; }
    }
}
