// Stand-in for Aspose.Diagram, not the library: only the members that src/CVisioProcess.cs calls, on the shared
// OfficeFile. Only the document properties are read and written; no page or shape is.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Aspose.Diagram
{
    public class License
    {
        /// <summary>
        /// Every licence name is refused with an InvalidOperationException, so this stub never runs
        /// licensed. Aspose.Diagram applies a valid licence file and throws only for one it cannot
        /// find or validate.
        /// </summary>
        public void SetLicense(string licenseName)
        {
            throw OfficeFile.RefuseLicence(licenseName);
        }
    }

    public enum SaveFileFormat
    {
        VSDX,
        VSDM
    }

    public enum PropType
    {
        String,
        Date,
        Bool,
        Number
    }

    public class Diagram : IDisposable
    {
        private OfficeFile m_File;

        public Diagram(string file)
        {
            m_File = new OfficeFile(file);
        }

        public DocumentProperties DocumentProps => new DocumentProperties(m_File);

        /// <summary>Both formats are OOXML packages; the macro-enabled one keeps its parts as they are.</summary>
        public void Save(string fileName, SaveFileFormat format)
        {
            // The format argument is ignored, and the document is written back in the family it
            // was read in. A drawing read in the binary Visio format therefore throws
            // NotSupportedException here, whereas Aspose.Diagram saves in the format asked for.
            m_File.Save(fileName, false);
        }

        public void Dispose()
        {
            m_File = null;
        }
    }

    /// <summary>
    /// Visio's names for the shared built-in properties (Creator: Author, Desc: Comments, TimeCreated: CreatedTime,
    /// TimeSaved: LastSavedTime, TimePrinted: LastPrinted). AlternateNames, BuildNumberCreated, BuildNumberEdited and
    /// TimeEdited are kept in custom.xml under those names, and are not listed among the custom properties.
    /// </summary>
    public class DocumentProperties
    {
        internal static readonly string[] KeptInCustom = { "AlternateNames", "BuildNumberCreated", "BuildNumberEdited", "TimeEdited" };
        private readonly OfficeFile m_File;

        internal DocumentProperties(OfficeFile file)
        {
            m_File = file;
        }

        private string Text(string name, bool custom = false) => Convert.ToString(m_File.Get(name, custom), CultureInfo.InvariantCulture);

        private DateTime Date(string name, bool custom = false) => m_File.Get(name, custom) is DateTime date ? date : DateTime.MinValue;

        public string AlternateNames { get => Text("AlternateNames", true); set => m_File.Set("AlternateNames", true, value); }
        public string BuildNumberCreated { get => Text("BuildNumberCreated", true); set => m_File.Set("BuildNumberCreated", true, value); }
        public string BuildNumberEdited { get => Text("BuildNumberEdited", true); set => m_File.Set("BuildNumberEdited", true, value); }
        public string Category { get => Text("Category"); set => m_File.Set("Category", false, value); }
        public string Company { get => Text("Company"); set => m_File.Set("Company", false, value); }
        public string Creator { get => Text("Author"); set => m_File.Set("Author", false, value); }
        public string Desc { get => Text("Comments"); set => m_File.Set("Comments", false, value); }
        public string HyperlinkBase { get => Text("HyperlinkBase"); set => m_File.Set("HyperlinkBase", false, value); }
        public string Keywords { get => Text("Keywords"); set => m_File.Set("Keywords", false, value); }
        public string Language { get => Text("Language"); set => m_File.Set("Language", false, value); }
        public string Manager { get => Text("Manager"); set => m_File.Set("Manager", false, value); }
        public string Subject { get => Text("Subject"); set => m_File.Set("Subject", false, value); }
        public string Template { get => Text("Template"); set => m_File.Set("Template", false, value); }
        public string Title { get => Text("Title"); set => m_File.Set("Title", false, value); }
        public DateTime TimeCreated { get => Date("CreatedTime"); set => m_File.Set("CreatedTime", false, value); }
        public DateTime TimeEdited { get => Date("TimeEdited", true); set => m_File.Set("TimeEdited", true, value); }
        public DateTime TimeSaved { get => Date("LastSavedTime"); set => m_File.Set("LastSavedTime", false, value); }
        public DateTime TimePrinted { get => Date("LastPrinted"); set => m_File.Set("LastPrinted", false, value); }

        public CustomPropCollection CustomProps => new CustomPropCollection(m_File);
    }

    public class CustomPropCollection : IEnumerable
    {
        private readonly OfficeFile m_File;

        internal CustomPropCollection(OfficeFile file)
        {
            m_File = file;
        }

        public IEnumerator GetEnumerator()
        {
            return m_File.CustomNames().Where(n => !DocumentProperties.KeptInCustom.Contains(n, StringComparer.OrdinalIgnoreCase))
                .Select(n => new CustomProp(m_File, n)).ToList().GetEnumerator();
        }
    }

    public class CustomProp
    {
        private readonly OfficeFile m_File;

        internal CustomProp(OfficeFile file, string name)
        {
            m_File = file;
            Name = name;
            CustomValue = new CustomValue(file, name);
        }

        public string Name { get; }

        public CustomValue CustomValue { get; }

        /// <summary>A number is an integer or a double; setting the type converts the stored value to it.</summary>
        public PropType PropType
        {
            get => m_File.Get(Name, true) switch { DateTime => PropType.Date, bool => PropType.Bool, int or double => PropType.Number, _ => PropType.String };
            set => m_File.Set(Name, true, Convert.ChangeType(m_File.Get(Name, true), value switch
            {
                PropType.Date => typeof(DateTime),
                PropType.Bool => typeof(bool),
                PropType.Number => typeof(double),
                _ => typeof(string),
            }, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Each member reads the stored value when it is of that kind (else empty, MinValue, false or 0), and writes one.</summary>
    public class CustomValue
    {
        private readonly OfficeFile m_File;
        private readonly string m_Name;

        internal CustomValue(OfficeFile file, string name)
        {
            m_File = file;
            m_Name = name;
        }

        public string ValueString { get => m_File.Get(m_Name, true) as string ?? string.Empty; set => m_File.Set(m_Name, true, value); }
        public DateTime ValueDate { get => m_File.Get(m_Name, true) is DateTime date ? date : DateTime.MinValue; set => m_File.Set(m_Name, true, value); }
        public bool ValueBool { get => m_File.Get(m_Name, true) is true; set => m_File.Set(m_Name, true, value); }
        public double ValueNumber { get => m_File.Get(m_Name, true) switch { int number => number, double real => real, _ => 0 }; set => m_File.Set(m_Name, true, value); }
    }
}
