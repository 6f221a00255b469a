/*
 * Wraps one Aspose.Slides presentation behind IDocAccess: it opens a deck from a path, reads and
 * writes a fixed set of named built-in document properties plus custom properties that already
 * exist, lists linked OLE and picture sources, and saves back to the same path in a format picked
 * from the file extension. OpenDocument must succeed before ReadProperties, WriteProperties or
 * GetReferences can act; otherwise they return Res_NotOpened. WriteProperties raises m_fIsDirty
 * only when a value differs from what is stored, and SaveDocument writes only while that flag is
 * set. Per-property results travel back in each IProperty's IsValid, PropType and PropertyValue
 * rather than in the return code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Slides;
using Aspose.Slides.Export;

namespace BcOfficeManaged
{
    internal class CPPProcess : IDocAccess
    {
        /// <summary>
        /// The loaded presentation; null means nothing is open, which the property and reference
        /// methods test before doing any work.
        /// </summary>
        private Presentation m_PPDoc;
        /// <summary>
        /// Aspose.Slides license, created and applied on the first OpenDocument and then reused for
        /// later documents until Dispose clears it.
        /// </summary>
        private License m_PPLic;
        private string m_szOpenedDocument;
        /// <summary>
        /// True once WriteProperties has changed a stored value; cleared by a successful save and
        /// by CloseDocument, so every open starts clean.
        /// </summary>
        private bool m_fIsDirty;
        /// <summary>
        /// Message of the last caught exception, returned by GetErrorDesc and reset to null by
        /// CloseDocument.
        /// </summary>
        private string m_szErrorDesc;

        public bool DOCSkipTableUpdate { get; set; }

        /// <summary>
        /// Classifies a custom property by the runtime type of its stored value. Only Boolean,
        /// DateTime, Double, Int32 and String are recognised; a value held as, say, Int64 or Single
        /// maps to Type_Unknown and is treated as unsupported by both read and write.
        /// </summary>
        private PropertyTypes PropTypeToInternal(Type propType)
        {
            PropertyTypes eResType = PropertyTypes.Type_Unknown;
            switch (Type.GetTypeCode(propType))
            {
                case TypeCode.Boolean:
                    eResType = PropertyTypes.Type_Bool;
                    break;

                case TypeCode.DateTime:
                    eResType = PropertyTypes.Type_Date;
                    break;

                case TypeCode.Double:
                    eResType = PropertyTypes.Type_Double;
                    break;

                case TypeCode.Int32:
                    eResType = PropertyTypes.Type_Int;
                    break;

                case TypeCode.String:
                    eResType = PropertyTypes.Type_String;
                    break;
            }

            return eResType;
        }

        public AsposeEngineType GetEngineType()
        {
            return AsposeEngineType.AsposePPDoc;
        }
 
        /// <summary>
        /// Loads the file at szPath, returning Res_CannotOpen with the exception text kept for
        /// GetErrorDesc when licensing or loading fails.
        /// </summary>
        public OfficeResCode OpenDocument(string szPath)
        {
            OfficeResCode OpenRes = OfficeResCode.Res_OK;
            // Closing first frees any previous presentation and resets the dirty flag and error
            // text before the new path is stored.
            CloseDocument();
            m_szOpenedDocument = szPath;
            
            try
            {
                // Applied only while this instance has no license yet, so repeated opens reuse the
                // first one.
                if (m_PPLic == null)
                {
                    m_PPLic = new License();
                    m_PPLic.SetLicense(BcOfficeEngine.m_Lic);
                }

                m_PPDoc = new Presentation(m_szOpenedDocument);
            }
            catch (Exception e)
            {
                // Resets path and document to the not-opened state; the error text is assigned
                // afterwards because CloseDocument clears it.
                CloseDocument();
                m_szErrorDesc = e.Message;
                OpenRes = OfficeResCode.Res_CannotOpen;
            }

            return OpenRes;
        }

        public OfficeResCode SaveDocument()
        {
            OfficeResCode eRes = OfficeResCode.Res_OK;

            // Clean documents are not rewritten, and this returns Res_OK even when no presentation
            // is open.
            if (m_fIsDirty)
            {
                if (m_PPDoc == null)
                {
                    eRes = OfficeResCode.Res_NotOpened;
                }
                else
                {
                    try
                    {
                        // Format follows the extension, compared case-insensitively: "deck.PPT"
                        // saves as Ppt, "deck.pptm" as Pptm, and anything else, including .pptx or
                        // a path with no extension, as Pptx.
                        SaveFormat eSaveFormat = SaveFormat.Pptx;
                        string szExt = Path.GetExtension(m_szOpenedDocument);

                        if (string.Compare(szExt, ".ppt", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            eSaveFormat = SaveFormat.Ppt;
                        }
                        else if (string.Compare(szExt, ".pptm", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            eSaveFormat = SaveFormat.Pptm;
                        }

                        // Overwrites the opened file in place; the dirty flag is cleared only
                        // after this succeeds.
                        m_PPDoc.Save(m_szOpenedDocument, eSaveFormat);
                        m_fIsDirty = false;
                    }
                    catch (Exception e)
                    {
                        // The failure text is kept for GetErrorDesc and the dirty flag stays set,
                        // so a later SaveDocument tries again.
                        m_szErrorDesc = e.Message;
                        eRes = OfficeResCode.Res_CannotSave;
                    }
                }
            }

            return eRes;
        }

        /// <summary>
        /// Fills each requested property from the presentation. Every property starts invalid;
        /// custom ones become valid only when present with a non-null value of a recognised type,
        /// built-in ones only when the name matches one of the branches below. Returns Res_OK once
        /// a presentation is open.
        /// </summary>
        public OfficeResCode ReadProperties(IProperties propList)
        {
            if (m_PPDoc == null) return OfficeResCode.Res_NotOpened;

            List <IProperty> vProperties = propList.GetProperties();
            IDocumentProperties DocProps = m_PPDoc.DocumentProperties;

            foreach (IProperty Prop in vProperties)
            {
                string szPropName = Prop.Name;
                // Reset first so that an absent name, an unrecognised type or an exception reports
                // the property as invalid.
                Prop.IsValid = false;

                try
                {
                    if (Prop.IsCustom)
                    {
                        // Existence is checked first so the name indexer is used only for custom
                        // properties that are present; absent names stay invalid.
                        if (DocProps.ContainsCustomProperty(szPropName))
                        {
                            object objValue = DocProps[szPropName];
                            // A present but null value cannot be typed and stays invalid.
                            if (objValue != null)
                            {
                                Type propValueType = objValue.GetType();
                                // The reported type comes from the stored value itself: a stored
                                // 3.5 yields Type_Double and a stored 7 held as Int32 yields
                                // Type_Int.
                                PropertyTypes eResType = PropTypeToInternal(propValueType);

                                if (eResType != PropertyTypes.Type_Unknown)
                                {
                                    Prop.PropertyValue = objValue;
                                    Prop.PropType = eResType;
                                    Prop.IsValid = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Assumed valid up front; the final else branch reverts this for names
                        // outside the list. Names are matched case-insensitively, so "author"
                        // reads Author.
                        Prop.IsValid = true;
                        if (string.Compare(szPropName, "Author", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Author;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "Category", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Category;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "Comments", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Comments;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "Company", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Company;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "ContentStatus", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.ContentStatus;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "ContentType", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.ContentType;
                            Prop.PropType = PropertyTypes.Type_String;
                        }             
                        else if (string.Compare(szPropName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // CreatedTime, LastPrinted and LastSavedTime are the only built-in
                            // names reported as Type_Date.
                            Prop.PropertyValue = DocProps.CreatedTime;
                            Prop.PropType = PropertyTypes.Type_Date;
                        }
                        else if (string.Compare(szPropName, "HyperlinkBase", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.HyperlinkBase;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "Keywords", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Keywords;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "LastPrinted", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.LastPrinted;
                            Prop.PropType = PropertyTypes.Type_Date;
                        }
                        else if (string.Compare(szPropName, "LastSavedBy", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.LastSavedBy;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "LastSavedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.LastSavedTime;
                            Prop.PropType = PropertyTypes.Type_Date;
                        }
                        else if (string.Compare(szPropName, "Manager", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Manager;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "NameOfApplication", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.NameOfApplication;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "RevisionNumber", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // RevisionNumber is the only built-in name reported as Type_Int; every
                            // other recognised name is a string.
                            Prop.PropertyValue = DocProps.RevisionNumber;
                            Prop.PropType = PropertyTypes.Type_Int;
                        }
                        else if (string.Compare(szPropName, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Subject;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "Title", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.Title;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "PresentationFormat", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = DocProps.PresentationFormat;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "Template", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The name Template reads the ApplicationTemplate property.
                            Prop.PropertyValue = DocProps.ApplicationTemplate;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else if (string.Compare(szPropName, "AppVersion", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // AppVersion can be read, but WriteProperties has no branch for it, so
                            // writing it back marks it invalid.
                            Prop.PropertyValue = DocProps.AppVersion;
                            Prop.PropType = PropertyTypes.Type_String;
                        }
                        else
                        {
                            Prop.IsValid = false;
                        }
                    }
                }
                catch
                {
                    // An exception while reading leaves only this property invalid and the loop
                    // continues with the next one.
                    Prop.IsValid = false;
                }
            }

            return OfficeResCode.Res_OK;
        }

        /// <summary>
        /// Writes each property that arrives valid. Unrecognised built-in names, custom names not
        /// already present and values that fail conversion come back with IsValid false; the return
        /// is Res_OK once a presentation is open, whatever happened to individual properties.
        /// </summary>
        public OfficeResCode WriteProperties(IProperties propList)
        {
            if (m_PPDoc == null) return OfficeResCode.Res_NotOpened;

            List <IProperty> vProperties = propList.GetProperties();
            IDocumentProperties DocProps = m_PPDoc.DocumentProperties;

            foreach (IProperty Prop in vProperties)
            {
                // Properties that arrive invalid are left untouched; after ReadProperties these
                // are the ones that could not be read.
                if (Prop.IsValid)
                {
                    string szPropName = Prop.Name;
                    try
                    {
                        if (Prop.IsCustom)
                        {
                            // Only existing custom properties are updated; a custom name missing
                            // from the presentation is not created but marked invalid in the else
                            // branch below.
                            if (DocProps.ContainsCustomProperty(szPropName))
                            {
                                object objValue = DocProps[szPropName];
                                // Boxed equality needs matching runtime types: a stored Int32 12
                                // equals an incoming Int32 12 and is skipped with IsValid left
                                // true, but an incoming "12" string is unequal and is written.
                                if (objValue.Equals(Prop.PropertyValue)) continue;
                                Type propValueType = objValue.GetType();
                                // The write type follows the value already stored, not
                                // Prop.PropType: with a stored Int32, an incoming "12" becomes 12
                                // through Convert.ToInt32, while "abc" throws and the catch marks
                                // the property invalid.
                                PropertyTypes eResType = PropTypeToInternal(propValueType);

                                switch (eResType)
                                {
                                    case PropertyTypes.Type_Bool:
                                    {
                                        DocProps.SetCustomPropertyValue(szPropName, Convert.ToBoolean(Prop.PropertyValue));
                                        m_fIsDirty = true;
                                    }
                                    break;

                                    case PropertyTypes.Type_Date:
                                    {
                                        DocProps.SetCustomPropertyValue(szPropName, Convert.ToDateTime(Prop.PropertyValue));
                                        m_fIsDirty = true;
                                    }
                                    break;

                                    case PropertyTypes.Type_Double:
                                    {
                                        DocProps.SetCustomPropertyValue(szPropName, Convert.ToDouble(Prop.PropertyValue));
                                        m_fIsDirty = true;
                                    }
                                    break;

                                    case PropertyTypes.Type_Int:
                                    {
                                        DocProps.SetCustomPropertyValue(szPropName, Convert.ToInt32(Prop.PropertyValue));
                                        m_fIsDirty = true;
                                    }
                                    break;

                                    case PropertyTypes.Type_String:
                                    {
                                        // String values go through propList.ConvertValueToString
                                        // rather than Convert.ToString, so the property list
                                        // decides their text form.
                                        string szNewValueToString = propList.ConvertValueToString(Prop);
                                        DocProps.SetCustomPropertyValue(szPropName, szNewValueToString);
                                        m_fIsDirty = true;
                                    }
                                    break;

                                    default:       // (not supported yet)
                                    {
                                        Prop.IsValid = false;
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                Prop.IsValid = false;
                            }
                        }
                        else
                        {
                            // Built-in strings are compared ordinally, so a change of case alone
                            // counts as a difference and is written. Convert.ToString turns a null
                            // PropertyValue into an empty string; against a stored null,
                            // string.Compare reports a difference, so the empty string is written
                            // and the dirty flag set.
                            if (string.Compare(szPropName, "Author", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Author, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Author = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Category", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Category, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Category = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Comments", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Comments, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Comments = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Company", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Company, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Company = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "ContentStatus", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.ContentStatus, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.ContentStatus = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "ContentType", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.ContentType, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.ContentType = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Dates compare through DateTime.Equals, which looks only at
                                // ticks, so the same instant with a different Kind is not treated
                                // as a change.
                                DateTime dateValueToChange = Convert.ToDateTime(Prop.PropertyValue);
                                if (!dateValueToChange.Equals(DocProps.CreatedTime))
                                {
                                    DocProps.CreatedTime = dateValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "HyperlinkBase", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.HyperlinkBase, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.HyperlinkBase = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Keywords", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Keywords, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Keywords = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "LastPrinted", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                DateTime dateValueToChange = Convert.ToDateTime(Prop.PropertyValue);
                                if (!dateValueToChange.Equals(DocProps.LastPrinted))
                                {
                                    DocProps.LastPrinted = dateValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "LastSavedBy", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.LastSavedBy, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.LastSavedBy = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "LastSavedTime", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                DateTime dateValueToChange = Convert.ToDateTime(Prop.PropertyValue);
                                if (!dateValueToChange.Equals(DocProps.LastSavedTime))
                                {
                                    DocProps.LastSavedTime = dateValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Manager", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Manager, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Manager = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "NameOfApplication", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.NameOfApplication, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.NameOfApplication = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "RevisionNumber", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Convert.ToInt32 rounds a fractional input to the nearest even
                                // integer, so 2.5 becomes 2 and 3.5 becomes 4 before the
                                // comparison.
                                int nValueToChange = Convert.ToInt32(Prop.PropertyValue);
                                if (nValueToChange != DocProps.RevisionNumber)
                                {
                                    DocProps.RevisionNumber = nValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Subject, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Subject = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Title", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.Title, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.Title = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "PresentationFormat", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.PresentationFormat, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.PresentationFormat = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else if (string.Compare(szPropName, "Template", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Template writes the ApplicationTemplate property, matching the
                                // name used by ReadProperties.
                                string szValueToChange = Convert.ToString(Prop.PropertyValue);
                                if (string.Compare(szValueToChange, DocProps.ApplicationTemplate, StringComparison.Ordinal) != 0)
                                {
                                    DocProps.ApplicationTemplate = szValueToChange;
                                    m_fIsDirty = true;
                                }
                            }
                            else
                            {
                                // Unknown built-in names, AppVersion included, are rejected here
                                // without changing the presentation.
                                Prop.IsValid = false;
                            }
                        }
                    }
                    catch
                    {
                        // Conversion failures, such as Convert.ToDateTime on text that is not a
                        // date, mark only this property invalid; values written for earlier
                        // properties stay in the presentation and may already have set the dirty
                        // flag.
                        Prop.IsValid = false;
                    }
                }
            }

            return OfficeResCode.Res_OK;
        }

        public string GetErrorDesc()
        {
            return m_szErrorDesc;
        }

        /// <summary>
        /// Collects the full paths of linked OLE objects and of pictures with a non-empty link
        /// path, walking the slides in m_PPDoc.Slides and each slide's own Shapes collection in
        /// order; duplicates are kept. There is no catch here, so an exception from the
        /// presentation reaches the caller.
        /// </summary>
        public List <string> GetReferences(out OfficeResCode eRes)
        {
            eRes = OfficeResCode.Res_OK;
            List <string> vReferences = new List<string>();

            if (m_PPDoc != null)
            {
                foreach (ISlide slide in m_PPDoc.Slides)
                {
                    foreach (IShape shape in slide.Shapes)
                    {
                        // OLE frames count only when IsObjectLink is set; other shapes are tried
                        // as picture frames, where a non-empty LinkPathLong on the picture is what
                        // marks a link.
                        if (shape is IOleObjectFrame)
                        {
                            IOleObjectFrame objFrame = shape as IOleObjectFrame;
                            if (objFrame.IsObjectLink)
                            {
                                string szLinkPath = objFrame.LinkPathLong;
                                if (!string.IsNullOrEmpty(szLinkPath)) vReferences.Add(szLinkPath);
                            }
                        }
                        else
                        {
                            IPictureFrame picFrame = shape as IPictureFrame;
                            if (picFrame != null)
                            {
                                IPictureFillFormat picFormat = picFrame.PictureFormat;
                                if (picFormat != null)
                                {
                                    ISlidesPicture picFillLink = picFormat.Picture;
                                    if (picFillLink != null)
                                    {
                                        string szLinkPath = picFillLink.LinkPathLong;
                                        if (!string.IsNullOrEmpty(szLinkPath)) vReferences.Add(szLinkPath);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a presentation the list comes back empty along with Res_NotOpened.
                eRes = OfficeResCode.Res_NotOpened;
            }

            return vReferences;
        }

        /// <summary>
        /// Disposes the presentation and discards unsaved edits; with nothing open it only resets
        /// the path, error text and dirty flag. The license is kept for the next open.
        /// </summary>
        public void CloseDocument()
        {
            if (m_PPDoc != null)
            {
                m_PPDoc.Dispose();
                m_PPDoc = null;
            }

            m_szOpenedDocument = null;
            m_szErrorDesc = null;
            m_fIsDirty = false;
        }

        public bool GetIsDirty()
        {
            return m_fIsDirty;
        }

        public void Dispose()
        {
            CloseDocument();
            // Releasing the license reference means a later OpenDocument on this instance creates
            // and applies a new one.
            m_PPLic = null;
        }
    }
}
