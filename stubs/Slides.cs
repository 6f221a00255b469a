// Stand-in for Aspose.Slides, not the library: only the members that src/CPPProcess.cs calls, on the shared
// OfficeFile. A slide's shapes are its OLE object and image relationships; nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Aspose.Slides.Export;

namespace Aspose.Slides
{
    public class License
    {
        /// <summary>
        /// SetLicense throws on every call, whatever the name, with the exception that
        /// OfficeFile.RefuseLicence gives; the library applies a licence file when it finds a valid
        /// one.
        /// </summary>
        public void SetLicense(string licenseName)
        {
            throw OfficeFile.RefuseLicence(licenseName);
        }
    }

    public interface IShape
    {
    }

    public interface IOleObjectFrame : IShape
    {
        bool IsObjectLink { get; }
        string LinkPathLong { get; }
    }

    public interface IPictureFrame : IShape
    {
        IPictureFillFormat PictureFormat { get; }
    }

    public interface IPictureFillFormat
    {
        ISlidesPicture Picture { get; }
    }

    public interface ISlidesPicture
    {
        string LinkPathLong { get; }
    }

    public interface ISlide
    {
        IReadOnlyList<IShape> Shapes { get; }
    }

    public interface IDocumentProperties
    {
        string Author { get; set; }
        string Category { get; set; }
        string Comments { get; set; }
        string Company { get; set; }
        string ContentStatus { get; set; }
        string ContentType { get; set; }
        DateTime CreatedTime { get; set; }
        string HyperlinkBase { get; set; }
        string Keywords { get; set; }
        DateTime LastPrinted { get; set; }
        string LastSavedBy { get; set; }
        DateTime LastSavedTime { get; set; }
        string Manager { get; set; }
        string NameOfApplication { get; set; }
        int RevisionNumber { get; set; }
        string Subject { get; set; }
        string Title { get; set; }
        string PresentationFormat { get; set; }
        string ApplicationTemplate { get; set; }
        string AppVersion { get; }
        bool ContainsCustomProperty(string name);
        object this[string name] { get; }
        void SetCustomPropertyValue(string name, bool value);
        void SetCustomPropertyValue(string name, DateTime value);
        void SetCustomPropertyValue(string name, double value);
        void SetCustomPropertyValue(string name, int value);
        void SetCustomPropertyValue(string name, string value);
    }

    public class Presentation : IDisposable
    {
        private OfficeFile m_File;

        public Presentation(string file)
        {
            m_File = new OfficeFile(file);
        }

        public IDocumentProperties DocumentProperties => new DocumentProperties(m_File);

        /// <summary>The slides in presentation order; none in the binary format, whose links are not read.</summary>
        public IReadOnlyList<ISlide> Slides
        {
            get
            {
                return m_File.MainPartTargets("sldId").Where(p => p != null).Select(p => (ISlide)new Slide(m_File.Rels(p))).ToList();
            }
        }

        public void Save(string fname, SaveFormat format)
        {
            // OfficeFile.Save is told only whether the format is Ppt, so Pptx and Pptm are written
            // alike; the library writes Pptm as a macro-enabled presentation.
            m_File.Save(fname, format == SaveFormat.Ppt);
        }

        public void Dispose()
        {
            // Dispose only drops the reference to the OfficeFile, so any later call on this
            // presentation throws NullReferenceException; the library's Dispose releases the
            // presentation's resources.
            m_File = null;
        }
    }

    internal class Slide : ISlide
    {
        internal Slide(List<OfficeFile.Rel> rels)
        {
            Shapes = rels.Where(r => r.Kind == "oleObject" || r.Kind == "image")
                .Select(r => r.Kind == "image" ? new PictureFrame(r) : (IShape)new OleObjectFrame(r)).ToList();
        }

        public IReadOnlyList<IShape> Shapes { get; }
    }

    internal class OleObjectFrame : IOleObjectFrame
    {
        internal OleObjectFrame(OfficeFile.Rel data)
        {
            IsObjectLink = data.External;
            LinkPathLong = data.External ? data.Target : string.Empty;
        }

        public bool IsObjectLink { get; }

        public string LinkPathLong { get; }
    }

    /// <summary>A picture frame that is also its own fill format and picture.</summary>
    internal class PictureFrame : IPictureFrame, IPictureFillFormat, ISlidesPicture
    {
        internal PictureFrame(OfficeFile.Rel image)
        {
            LinkPathLong = image.External ? image.Target : string.Empty;
        }

        public IPictureFillFormat PictureFormat => this;

        public ISlidesPicture Picture => this;

        public string LinkPathLong { get; }
    }

    /// <summary>Each member reads and writes the built-in property of its own name (ApplicationTemplate: Template).</summary>
    internal class DocumentProperties : IDocumentProperties
    {
        private readonly OfficeFile m_File;

        internal DocumentProperties(OfficeFile file)
        {
            m_File = file;
        }

        private string Text([CallerMemberName] string name = null) => (string)m_File.Get(name, false) ?? string.Empty;

        private DateTime Date([CallerMemberName] string name = null) => (DateTime)m_File.Get(name, false);

        private void Set(object value, [CallerMemberName] string name = null) => m_File.Set(name, false, value);

        public string Author { get => Text(); set => Set(value); }
        public string Category { get => Text(); set => Set(value); }
        public string Comments { get => Text(); set => Set(value); }
        public string Company { get => Text(); set => Set(value); }
        public string ContentStatus { get => Text(); set => Set(value); }
        public string ContentType { get => Text(); set => Set(value); }
        public DateTime CreatedTime { get => Date(); set => Set(value); }
        public string HyperlinkBase { get => Text(); set => Set(value); }
        public string Keywords { get => Text(); set => Set(value); }
        public DateTime LastPrinted { get => Date(); set => Set(value); }
        public string LastSavedBy { get => Text(); set => Set(value); }
        public DateTime LastSavedTime { get => Date(); set => Set(value); }
        public string Manager { get => Text(); set => Set(value); }
        public string NameOfApplication { get => Text(); set => Set(value); }
        public int RevisionNumber { get => (int)m_File.Get("RevisionNumber", false); set => Set(value); }
        public string Subject { get => Text(); set => Set(value); }
        public string Title { get => Text(); set => Set(value); }
        public string PresentationFormat { get => Text(); set => Set(value); }
        public string ApplicationTemplate { get => Text("Template"); set => Set(value, "Template"); }
        public string AppVersion => Text();

        public bool ContainsCustomProperty(string name) => m_File.Has(name, true);

        public object this[string name] => m_File.Get(name, true);

        public void SetCustomPropertyValue(string name, bool value) => m_File.Set(name, true, value);
        public void SetCustomPropertyValue(string name, DateTime value) => m_File.Set(name, true, value);
        public void SetCustomPropertyValue(string name, double value) => m_File.Set(name, true, value);
        public void SetCustomPropertyValue(string name, int value) => m_File.Set(name, true, value);
        public void SetCustomPropertyValue(string name, string value) => m_File.Set(name, true, value);
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat
    {
        Pptx,
        Ppt,
        Pptm
    }
}
