/*
 * Routes office document operations to one of four cached engines, chosen by the file's extension
 * or by a real extension the caller supplies. OpenDocument first closes whatever is open. It then
 * maps the lowercase extension through a fixed table, creates the matching engine on first use and
 * makes it current. The other public calls forward to the current engine, or return Res_NotOpened,
 * null or an empty value when there is none. When a real extension is supplied, saving is refused,
 * and AsposeVisioDoc files are first copied to a temp folder under that extension; CloseDocument
 * deletes the copy and CloseAll disposes every engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace BcOfficeManaged
{
    public class BcOfficeEngine
    {
        public static readonly string m_Lic = "Aspose.Total.NET.lic";
        /// <summary>
        /// Keys are lowercase extensions with the leading dot, filled by InitEngineTypes;
        /// OpenDocument lowercases before the lookup, so ".DOCX" still matches ".docx".
        /// </summary>
        internal Dictionary<string, AsposeEngineType> m_EngineTypes;
        // OpenDocument sets it for each file; it starts true so that SaveDocument before any open gives
        // Res_NotOpened.
        private bool m_fRealExt = true;
        /// <summary>
        /// True only while a temp copy made by CreateFileCopy exists to be removed; CloseDocument
        /// deletes m_szCopyName and then clears this flag.
        /// </summary>
        private bool m_fDeleteCopy;
        /// <summary>
        /// Stays set after CloseDocument, so a later open of the same type can reuse the engine;
        /// only CloseAll clears it.
        /// </summary>
        private IDocAccess m_CurrentEngine;
        /// <summary>
        /// Each engine type has at most one lazily created instance, reused for every document of
        /// that type until CloseAll disposes it.
        /// </summary>
        private CWordProcess m_WordEngine;
        private CExcelProcess m_ExcelEngine;
        private CPPProcess m_PPEngine;
        private CVisioProcess m_VisioEngine;
        /// <summary>
        /// Full path of the temp copy inside GetTempDirectory; it is not cleared after deletion and
        /// matters only while m_fDeleteCopy is true.
        /// </summary>
        private string m_szCopyName = string.Empty;
        public BcOfficeEngine()
        {
            this.InitEngineTypes();
        }
        public IProperties CreatePropertiesCollection()
        {
            return new CProperties();
        }
        public bool GetIsDirty()
        {
            // False when nothing has been opened, or after CloseAll.
            return this.m_CurrentEngine != null && this.m_CurrentEngine.GetIsDirty();
        }
        public OfficeResCode OpenDocument(string szPath, string szRealExt)
        {
            // Closing first also removes any temp copy left by the previous document, even when
            // this open then fails.
            this.CloseDocument();
            if (string.IsNullOrEmpty(szPath) || !File.Exists(szPath))
            {
                return OfficeResCode.Res_NotExist;
            }
            string szExt;
            // szRealExt may be a bare extension or a file name, because Path.GetExtension returns
            // ".vsdx" for both ".vsdx" and "x.vsdx".
            if (string.IsNullOrEmpty(szRealExt))
            {
                szExt = Path.GetExtension(szPath).ToLower();
                this.m_fRealExt = true;
            }
            else
            {
                szExt = Path.GetExtension(szRealExt).ToLower();
                this.m_fRealExt = false;
            }
            AsposeEngineType eEngineType = AsposeEngineType.AsposeUnknown;
            if (this.m_EngineTypes.TryGetValue(szExt, out eEngineType))
            {
                // The current engine already handles this type, so it opens the file directly.
                // AsposeVisioDoc files opened under a separate real extension skip this path
                // because they need a temp copy under that extension.
                if (this.m_CurrentEngine != null && this.m_CurrentEngine.GetEngineType() == eEngineType && (eEngineType != AsposeEngineType.AsposeVisioDoc || this.m_fRealExt))
                {
                    return this.m_CurrentEngine.OpenDocument(szPath);
                }
                switch (eEngineType)
                {
                    case AsposeEngineType.AsposeWordDoc:
                        if (this.m_WordEngine == null)
                        {
                            this.m_WordEngine = new CWordProcess();
                        }
                        this.m_CurrentEngine = this.m_WordEngine;
                        break;
                    case AsposeEngineType.AsposeExcelDoc:
                        if (this.m_ExcelEngine == null)
                        {
                            this.m_ExcelEngine = new CExcelProcess();
                        }
                        this.m_CurrentEngine = this.m_ExcelEngine;
                        break;
                    case AsposeEngineType.AsposePPDoc:
                        if (this.m_PPEngine == null)
                        {
                            this.m_PPEngine = new CPPProcess();
                        }
                        this.m_CurrentEngine = this.m_PPEngine;
                        break;
                    case AsposeEngineType.AsposeVisioDoc:
                        {
                            if (this.m_VisioEngine == null)
                            {
                                this.m_VisioEngine = new CVisioProcess();
                            }
                            this.m_CurrentEngine = this.m_VisioEngine;
                            // Example: szPath "a.tmp" with szRealExt ".vsdx" is copied to a.vsdx
                            // in GetTempDirectory, and the engine opens that copy so it sees the
                            // real extension.
                            if (!this.m_fRealExt)
                            {
                                this.CreateFileCopy(szPath, szRealExt);
                                return this.m_CurrentEngine.OpenDocument(this.m_szCopyName);
                            }
                            break;
                        }
                    // Any table value without a case here is reported as unsupported.
                    default:
                        return OfficeResCode.Res_NotSupported;
                }
                return this.m_CurrentEngine.OpenDocument(szPath);
            }
            // Extensions missing from the table, including files with no extension, are rejected
            // here; the document was already closed, but the current engine is not replaced.
            return OfficeResCode.Res_NotSupported;
        }
        public OfficeResCode SaveDocument()
        {
            // Any document opened with a separate real extension cannot be saved through this
            // class, whatever its type; for AsposeVisioDoc files this also stops the temp copy
            // from being saved in place of the original.
            if (!this.m_fRealExt)
            {
                return OfficeResCode.Res_CannotSave;
            }
            if (this.m_CurrentEngine != null)
            {
                return this.m_CurrentEngine.SaveDocument();
            }
            return OfficeResCode.Res_NotOpened;
        }
        public OfficeResCode ReadProperties(IProperties propList)
        {
            if (this.m_CurrentEngine != null)
            {
                return this.m_CurrentEngine.ReadProperties(propList);
            }
            return OfficeResCode.Res_NotOpened;
        }
        public OfficeResCode WriteProperties(IProperties propList)
        {
            if (this.m_CurrentEngine != null)
            {
                return this.m_CurrentEngine.WriteProperties(propList);
            }
            return OfficeResCode.Res_NotOpened;
        }
        public List<string> GetReferences(out OfficeResCode eRes)
        {
            eRes = OfficeResCode.Res_OK;
            if (this.m_CurrentEngine != null)
            {
                return this.m_CurrentEngine.GetReferences(out eRes);
            }
            eRes = OfficeResCode.Res_NotOpened;
            // Null is returned only together with Res_NotOpened, so callers should check eRes
            // before using the list.
            return null;
        }
        public AsposeEngineType GetEngineType()
        {
            AsposeEngineType result = AsposeEngineType.AsposeUnknown;
            if (this.m_CurrentEngine != null)
            {
                result = this.m_CurrentEngine.GetEngineType();
            }
            return result;
        }
        public string GetErrorDesc()
        {
            if (this.m_CurrentEngine != null)
            {
                return this.m_CurrentEngine.GetErrorDesc();
            }
            return string.Empty;
        }
        /// <summary>
        /// Clears an existing table instead of adding to it, because Dictionary.Add throws on a
        /// duplicate key.
        /// </summary>
        private void InitEngineTypes()
        {
            if (this.m_EngineTypes == null)
            {
                this.m_EngineTypes = new Dictionary<string, AsposeEngineType>();
            }
            else
            {
                this.m_EngineTypes.Clear();
            }
            this.m_EngineTypes.Add(".doc", AsposeEngineType.AsposeWordDoc);
            this.m_EngineTypes.Add(".docx", AsposeEngineType.AsposeWordDoc);
            this.m_EngineTypes.Add(".docm", AsposeEngineType.AsposeWordDoc);
            this.m_EngineTypes.Add(".xls", AsposeEngineType.AsposeExcelDoc);
            this.m_EngineTypes.Add(".xlsx", AsposeEngineType.AsposeExcelDoc);
            this.m_EngineTypes.Add(".xlsm", AsposeEngineType.AsposeExcelDoc);
            this.m_EngineTypes.Add(".ppt", AsposeEngineType.AsposePPDoc);
            this.m_EngineTypes.Add(".pptx", AsposeEngineType.AsposePPDoc);
            this.m_EngineTypes.Add(".pptm", AsposeEngineType.AsposePPDoc);
            this.m_EngineTypes.Add(".vsdx", AsposeEngineType.AsposeVisioDoc);
            this.m_EngineTypes.Add(".vsdm", AsposeEngineType.AsposeVisioDoc);
        }
        /// <summary>
        /// szFileExt goes straight to Path.ChangeExtension, which adds the dot if it is missing, so
        /// ".vsdx" and "vsdx" give the same copy name.
        /// </summary>
        private void CreateFileCopy(string szOrgFile, string szFileExt)
        {
            string fileName = Path.GetFileName(szOrgFile);
            fileName = Path.ChangeExtension(fileName, szFileExt);
            this.m_szCopyName = Path.Combine(this.GetTempDirectory(), fileName);
            // A leftover file with the same name is removed first, because File.Copy without the
            // overwrite flag throws when the target exists.
            if (File.Exists(this.m_szCopyName))
            {
                File.Delete(this.m_szCopyName);
            }
            File.Copy(szOrgFile, this.m_szCopyName);
            // The copy inherits the original's read-only flag; clearing it lets File.Delete in
            // CloseDocument remove the copy, since File.Delete fails on read-only files.
            FileAttributes attributes = File.GetAttributes(this.m_szCopyName);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                attributes &= ~FileAttributes.ReadOnly;
                File.SetAttributes(this.m_szCopyName, attributes);
            }
            this.m_fDeleteCopy = true;
        }
        private string GetTempDirectory()
        {
            // Fixed subfolder of the user temp path, created on demand; two source files with the
            // same base name and real extension map to the same copy path.
            string szTempDir = Path.Combine(Path.GetTempPath(), "BCTemp\\Meridian");
            if (!Directory.Exists(szTempDir))
            {
                Directory.CreateDirectory(szTempDir);
            }
            return szTempDir;
        }
        public void CloseDocument()
        {
            if (this.m_CurrentEngine != null)
            {
                this.m_CurrentEngine.CloseDocument();
            }
            // The flag guard keeps a later close from deleting anything through the stale
            // m_szCopyName once the copy is gone or no copy was made.
            if (this.m_fDeleteCopy && File.Exists(this.m_szCopyName))
            {
                File.Delete(this.m_szCopyName);
            }
            this.m_fDeleteCopy = false;
        }
        public void CloseAll()
        {
            this.CloseDocument();
            // With the current engine dropped before disposal, later calls return Res_NotOpened
            // instead of reaching a disposed engine, and the next OpenDocument creates fresh
            // engines.
            this.m_CurrentEngine = null;
            if (this.m_WordEngine != null)
            {
                this.m_WordEngine.Dispose();
                this.m_WordEngine = null;
            }
            if (this.m_ExcelEngine != null)
            {
                this.m_ExcelEngine.Dispose();
                this.m_ExcelEngine = null;
            }
            if (this.m_PPEngine != null)
            {
                this.m_PPEngine.Dispose();
                this.m_PPEngine = null;
            }
            if (this.m_VisioEngine != null)
            {
                this.m_VisioEngine.Dispose();
                this.m_VisioEngine = null;
            }
        }
        /// <summary>
        /// Applies only to the engine current now; an engine that becomes current later keeps its
        /// own setting.
        /// </summary>
        public void SetDOCSkipTableUpdate(bool DocSkipTOCUpdate)
        {
            if (this.m_CurrentEngine != null)
            {
                this.m_CurrentEngine.DOCSkipTableUpdate = DocSkipTOCUpdate;
            }
        }
        /// <summary>
        /// Plain holder handed out by CProperties.AddNewProperty; the constructor starts it
        /// invalid, unnamed and of unknown type until it is filled in.
        /// </summary>
        internal class CProperty : IProperty
        {
            public PropertyTypes PropType
            {
                get;
                set;
            }
            public object PropertyValue
            {
                get;
                set;
            }
            public string Name
            {
                get;
                set;
            }
            public bool IsValid
            {
                get;
                set;
            }
            public bool IsCustom
            {
                get;
                set;
            }
            internal CProperty()
            {
                this.PropType = PropertyTypes.Type_Unknown;
                this.IsValid = false;
                this.Name = string.Empty;
                this.IsCustom = false;
                this.PropertyValue = null;
            }
        }
        internal class CProperties : IProperties
        {
            /// <summary>
            /// GetProperties returns this list itself rather than a copy, so changes callers make
            /// to it change the collection.
            /// </summary>
            private List<IProperty> m_Properties;
            public string DateTimeFormat
            {
                get;
                set;
            }
            internal CProperties()
            {
                this.m_Properties = new List<IProperty>();
                this.DateTimeFormat = string.Empty;
            }
            public IProperty AddNewProperty()
            {
                CProperty property = new CProperty();
                this.m_Properties.Add(property);
                return property;
            }
            public List<IProperty> GetProperties()
            {
                return this.m_Properties;
            }
            public void RemoveAllProperties()
            {
                this.m_Properties.Clear();
            }
            /// <summary>
            /// Example: a Type_Date value with DateTimeFormat "yyyy-MM-dd" comes back as a
            /// ten-character date string. A value that cannot be converted to DateTime falls back
            /// to its plain string form, and a null value gives an empty string.
            /// </summary>
            public string ConvertValueToString(IProperty prop)
            {
                string result = string.Empty;
                if (prop.PropType == PropertyTypes.Type_Date && !string.IsNullOrEmpty(this.DateTimeFormat) && prop.PropertyValue != null)
                {
                    try
                    {
                        result = Convert.ToDateTime(prop.PropertyValue).ToString(this.DateTimeFormat);
                    }
                    catch
                    {
                        result = Convert.ToString(prop.PropertyValue);
                    }
                }
                else
                {
                    result = Convert.ToString(prop.PropertyValue);
                }
                return result;
            }
        }
    }
    /// <summary>
    /// Word is 1 and the rest count up, so Excel is 2, PP is 3 and Visio is 4; -1 means no engine
    /// is current.
    /// </summary>
    public enum AsposeEngineType
    {
        AsposeUnknown = -1,
        AsposeWordDoc = 1,
        AsposeExcelDoc,
        AsposePPDoc,
        AsposeVisioDoc
    }
    /// <summary>
    /// Contract every engine meets: BcOfficeEngine forwards its public calls to it, and IDisposable
    /// lets CloseAll release engines.
    /// </summary>
    internal interface IDocAccess : IDisposable
    {
        OfficeResCode OpenDocument(string szPath);
        OfficeResCode ReadProperties(IProperties propList);
        OfficeResCode WriteProperties(IProperties propList);
        OfficeResCode SaveDocument();
        void CloseDocument();
        AsposeEngineType GetEngineType();
        string GetErrorDesc();
        bool GetIsDirty();
        List<string> GetReferences(out OfficeResCode eRes);
        bool DOCSkipTableUpdate { get; set; }
    }
    public interface IProperties
    {
        IProperty AddNewProperty();
        List<IProperty> GetProperties();
        string DateTimeFormat
        {
            get;
            set;
        }
        string ConvertValueToString(IProperty prop);
    }
    public interface IProperty
    {
        PropertyTypes PropType
        {
            get;
            set;
        }
        object PropertyValue
        {
            get;
            set;
        }
        string Name
        {
            get;
            set;
        }
        bool IsValid
        {
            get;
            set;
        }
        bool IsCustom
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Res_OK is 0 and every failure code is negative, so callers can test success by the sign.
    /// </summary>
    public enum OfficeResCode
    {
        Res_OK,
        Res_NotSupported = -1,
        Res_NotExist = -2,
        Res_NotOpened = -3,
        Res_CannotOpen = -4,
        Res_CannotSave = -5,
        Res_NotImpl = -6
    }
    /// <summary>
    /// Type_String is 0 and Type_Int jumps to 2, leaving 1 unnamed; the members after it continue
    /// at 3, 4 and 5.
    /// </summary>
    public enum PropertyTypes
    {
        Type_Unknown = -1,
        Type_String,
        Type_Int = 2,
        Type_Date,
        Type_Bool,
        Type_Double
    }
}
