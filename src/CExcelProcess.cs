/*
 * Wraps one Aspose.Cells workbook behind IDocAccess so callers can open a spreadsheet, read and
 * change its built-in and custom document properties, list linked picture and OLE sources, and
 * save it back to the same path. OpenDocument must come first; ReadProperties, WriteProperties and
 * GetReferences return Res_NotOpened while no workbook is loaded. WriteProperties sets m_fIsDirty
 * only when a stored value actually changes, and SaveDocument writes only while that flag is set.
 * CloseDocument and Dispose drop the workbook together with any unsaved edits. Results come back
 * through return codes, each property's IsValid flag and the message kept for GetErrorDesc.
 */
using System;
using System.Collections.Generic;
using Aspose.Cells;
using Aspose.Cells.Drawing;
using Aspose.Cells.Properties;

namespace BcOfficeManaged
{
    internal class CExcelProcess : IDocAccess
    {
        /// <summary>
        /// The loaded workbook; null before the first successful OpenDocument and after
        /// CloseDocument, which is what the property and reference methods test for the not-opened
        /// state.
        /// </summary>
        private Workbook m_ExcelDoc;
        /// <summary>
        /// Created on the first OpenDocument and kept across later opens and closes, so the license
        /// is applied once per instance; only Dispose clears it.
        /// </summary>
        private License m_ExcelLic;
        private string m_szOpenedDocument;
        /// <summary>
        /// Set by WriteProperties when a value really changed; cleared by a successful save, by
        /// CloseDocument, and so also at the start of every OpenDocument.
        /// </summary>
        private bool m_fIsDirty;
        /// <summary>
        /// Message of the last caught exception, returned by GetErrorDesc; CloseDocument, and
        /// therefore each OpenDocument, resets it to null.
        /// </summary>
        private string m_szErrorDesc;

        public bool DOCSkipTableUpdate { get; set; }

        /// <summary>
        /// Maps the Aspose.Cells property type to the shared PropertyTypes enum; Number becomes
        /// Type_Int, and any type outside the five cases yields Type_Unknown, which ReadProperties
        /// treats as unreadable.
        /// </summary>
        private PropertyTypes ExcelTypeToInternal(PropertyType excelType)
        {
            PropertyTypes eResType = PropertyTypes.Type_Unknown;
            switch (excelType)
            {
                case PropertyType.Double:
                    eResType = PropertyTypes.Type_Double;
                    break;

                case PropertyType.DateTime:
                    eResType = PropertyTypes.Type_Date;
                    break;

                case PropertyType.Boolean:
                    eResType = PropertyTypes.Type_Bool;
                    break;

                case PropertyType.Number:
                    eResType = PropertyTypes.Type_Int;
                    break;

                case PropertyType.String:
                    eResType = PropertyTypes.Type_String;
                    break;
            }

            return eResType;
        }

        public AsposeEngineType GetEngineType()
        {
            return AsposeEngineType.AsposeExcelDoc;
        }

        public OfficeResCode OpenDocument(string szPath)
        {
            OfficeResCode OpenRes = OfficeResCode.Res_OK;
            // Releases any previous workbook and resets the dirty flag and error message, so one
            // instance holds at most one document at a time.
            CloseDocument();
            // Stored before loading so that SaveDocument later writes back to this same path.
            m_szOpenedDocument = szPath;

            try
            {
                m_fIsDirty = false;
                if (m_ExcelLic == null)
                {                   
                    m_ExcelLic = new License();
                    m_ExcelLic.SetLicense(BcOfficeEngine.m_Lic);
                }

                m_ExcelDoc = new Workbook(m_szOpenedDocument);
            }
            catch (Exception e)
            {
                // CloseDocument clears m_szErrorDesc, so the message has to be stored after it;
                // this call also drops the path stored above and leaves the instance in the
                // not-opened state.
                CloseDocument();
                m_szErrorDesc = e.Message;
                OpenRes = OfficeResCode.Res_CannotOpen;
            }

            return OpenRes;
        }

        public OfficeResCode SaveDocument()
        {
            OfficeResCode eRes = OfficeResCode.Res_OK;

            // With nothing changed this returns Res_OK without touching the file, even when no
            // workbook is open.
            if (m_fIsDirty)
            {
                if (m_ExcelDoc == null)
                {
                    eRes = OfficeResCode.Res_NotOpened;
                }
                else
                {
                    try
                    {
                        m_ExcelDoc.Save(m_szOpenedDocument);
                        // Cleared only after Save succeeds; on failure the flag stays set, so a
                        // later SaveDocument tries again.
                        m_fIsDirty = false;
                    }
                    catch (Exception e)
                    {
                        m_szErrorDesc = e.Message;
                        eRes = OfficeResCode.Res_CannotSave;
                    }
                }
            }

            return eRes;
        }

        /// <summary>
        /// Returns Res_OK for any opened workbook; the outcome for each name is reported only
        /// through that IProperty's IsValid, PropType and PropertyValue.
        /// </summary>
        public OfficeResCode ReadProperties(IProperties propList)
        {
            if (m_ExcelDoc == null) return OfficeResCode.Res_NotOpened;

            List <IProperty> vProperties = propList.GetProperties();
            BuiltInDocumentPropertyCollection BuiltInDocProps = m_ExcelDoc.BuiltInDocumentProperties;
            CustomDocumentPropertyCollection CustomDocProps = m_ExcelDoc.CustomDocumentProperties;

            foreach (IProperty Prop in vProperties)
            {
                string szPropName = Prop.Name;
                DocumentProperty docProperty = null;
                // Reset first so that a name that is not found, has an unmapped type, or throws
                // during lookup is reported as invalid.
                Prop.IsValid = false;

                // Exceptions from a lookup are swallowed below, so one bad name does not stop the
                // loop; that property keeps whatever fields were set before the throw.
                try
                {
                    if (Prop.IsCustom)
                    {
                        docProperty = CustomDocProps[szPropName];
                    }
                    else
                    {
                        // CreatedTime and DocumentVersion are read through their typed properties
                        // instead of the name indexer, with fixed types Date and String.
                        if (string.Compare(szPropName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = BuiltInDocProps.CreatedTime;
                            Prop.PropType = PropertyTypes.Type_Date;
                            Prop.IsValid = true;
                        }
                        else if (string.Compare(szPropName, "DocumentVersion", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Prop.PropertyValue = BuiltInDocProps.DocumentVersion;
                            Prop.PropType = PropertyTypes.Type_String;
                            Prop.IsValid = true;
                        }
                        else
                        {
                            docProperty = BuiltInDocProps[szPropName];
                        }
                    }

                    // Reached for custom names and the remaining built-in names; a null lookup
                    // leaves the property invalid. PropType is assigned even when it maps to
                    // Type_Unknown, while IsValid then stays false.
                    if (docProperty != null)
                    {
                        Prop.PropType = ExcelTypeToInternal(docProperty.Type);
                        if (Prop.PropType != PropertyTypes.Type_Unknown)
                        {
                            Prop.PropertyValue = docProperty.Value;
                            Prop.IsValid = true;
                        }
                    }
                }
                catch 
                {
                }
            }

            return OfficeResCode.Res_OK;
        }

        /// <summary>
        /// Pushes each property already marked valid into the workbook, converting the incoming
        /// value to the type the stored property already has. Properties it cannot write come back
        /// with IsValid false; the return is Res_OK whenever a workbook is open.
        /// </summary>
        public OfficeResCode WriteProperties(IProperties propList)
        {
            if (m_ExcelDoc == null) return OfficeResCode.Res_NotOpened;

            List <IProperty> vProperties = propList.GetProperties();
            BuiltInDocumentPropertyCollection BuiltInDocProps = m_ExcelDoc.BuiltInDocumentProperties;
            CustomDocumentPropertyCollection CustomDocProps = m_ExcelDoc.CustomDocumentProperties;

            foreach (IProperty Prop in vProperties)
            {
                // Properties arriving invalid are skipped untouched, so a list filled by
                // ReadProperties writes back only names it could read.
                if (Prop.IsValid)
                {
                    string szPropName = Prop.Name;
                    bool fPropIsValid = false;
                    DocumentProperty docProperty = null;
                    try
                    {
                        if (Prop.IsCustom)
                        {
                            docProperty = CustomDocProps[szPropName];
                        }
                        else
                        {
                            if (string.Compare(szPropName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // Object equality: a boxed DateTime with the same ticks is
                                // skipped, but a value of another type, such as date text, never
                                // compares equal and is converted and written, setting the dirty
                                // flag.
                                if (!BuiltInDocProps.CreatedTime.Equals(Prop.PropertyValue))
                                {
                                    BuiltInDocProps.CreatedTime = Convert.ToDateTime(Prop.PropertyValue);
                                    m_fIsDirty = true;
                                }

                                fPropIsValid = true;
                            }
                            else if (string.Compare(szPropName, "DocumentVersion", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // string.Equals(object) is true only for a string with the same
                                // ordinal text; any other value is turned into text with
                                // Convert.ToString and written.
                                if (!BuiltInDocProps.DocumentVersion.Equals(Prop.PropertyValue))
                                {
                                    BuiltInDocProps.DocumentVersion = Convert.ToString(Prop.PropertyValue);
                                    m_fIsDirty = true;
                                }

                                fPropIsValid = true;
                            }
                            else
                            {
                                docProperty = BuiltInDocProps[szPropName];
                            }
                        }

                        if (docProperty != null)
                        {
                            // Boxed Equals needs the same runtime type: a stored Int32 5 against
                            // an incoming Int64 5 is unequal, so it is rewritten through
                            // Convert.ToInt32 and marks the document dirty. An equal value skips
                            // the rest and leaves IsValid true.
                            if (docProperty.Value.Equals(Prop.PropertyValue)) continue;

                            // The target type comes from the property already in the workbook, not
                            // from Prop.PropType; a String property given the number 3, for
                            // example, stores the text produced by propList.ConvertValueToString.
                            PropertyType eExcelPropType = docProperty.Type;
                            switch (eExcelPropType)
                            {
                                case PropertyType.Boolean:
                                {
                                    bool fBoolValue = Convert.ToBoolean(Prop.PropertyValue);
                                    docProperty.Value = fBoolValue;
                                    m_fIsDirty = true;
                                }
                                break;

                                case PropertyType.DateTime:
                                {
                                    DateTime dateValue = Convert.ToDateTime(Prop.PropertyValue);
                                    docProperty.Value = dateValue;
                                    m_fIsDirty = true;
                                }
                                break;

                                case PropertyType.Double:
                                {
                                    Double dValue = Convert.ToDouble(Prop.PropertyValue);
                                    docProperty.Value = dValue;
                                    m_fIsDirty = true;
                                }
                                break;

                                case PropertyType.Number:
                                {
                                    int nValue = Convert.ToInt32(Prop.PropertyValue);
                                    docProperty.Value = nValue;
                                    m_fIsDirty = true;
                                }
                                break;

                                case PropertyType.String:
                                {
                                    string szNewValueToString = propList.ConvertValueToString(Prop);
                                    docProperty.Value = szNewValueToString;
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
                            // No stored property to update: valid only for the two built-in names
                            // handled above, invalid for any name the lookup did not find.
                            Prop.IsValid = fPropIsValid;
                        }
                    }
                    catch
                    {
                        // A failed conversion, such as Convert.ToInt32 on "abc", lands here;
                        // values already written for earlier properties stay in the workbook.
                        Prop.IsValid = false;
                    }
                }
            }

            // Raw data in custom properties were changed.
            // Update cells (linked to custom properties):
            if (m_fIsDirty) CustomDocProps.UpdateLinkedRange();

            return OfficeResCode.Res_OK;
        }

        /// <summary>
        /// Lists the full source paths of linked pictures and linked OLE objects, sheet by sheet
        /// and pictures before OLE objects within a sheet; duplicates are kept and null or empty
        /// paths skipped.
        /// </summary>
        public List <string> GetReferences(out OfficeResCode eRes)
        {
            eRes = OfficeResCode.Res_OK;
            List <string> vReferences = new List<string>();

            if (m_ExcelDoc == null)
            {
                eRes = OfficeResCode.Res_NotOpened;
            }
            else
            {
                try
                {
                    foreach (Worksheet WSheet in m_ExcelDoc.Worksheets)
                    {
                        foreach (Picture pic in WSheet.Pictures)
                        {
                            if (pic.IsLink)
                            {
                                string szLinkPath = pic.SourceFullName;
                                if (!string.IsNullOrEmpty(szLinkPath)) vReferences.Add(szLinkPath);
                            }
                        }

                        foreach (OleObject oleObj in WSheet.OleObjects)
                        {
                            if (oleObj.IsLink)
                            {
                                string szLinkPath = oleObj.ObjectSourceFullName;
                                if (!string.IsNullOrEmpty(szLinkPath)) vReferences.Add(szLinkPath);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the scan: the paths found so far are still returned and
                    // eRes stays Res_OK, so the failure shows only through GetErrorDesc.
                    m_szErrorDesc = e.Message;
                }
            }

            return vReferences;
        }

        /// <summary>
        /// Disposes the workbook and discards unsaved changes; with nothing open it only resets the
        /// path, error and dirty fields. The license is kept.
        /// </summary>
        public void CloseDocument()
        {
            if (m_ExcelDoc != null)
            {
                m_ExcelDoc.Dispose();
                m_ExcelDoc = null;
            }

            m_szOpenedDocument = null;
            m_szErrorDesc = null;
            m_fIsDirty = false;
        }

        public string GetErrorDesc()
        {
            return m_szErrorDesc;
        }

        public bool GetIsDirty()
        {
            return m_fIsDirty;
        }

        public void Dispose()
        {
            CloseDocument();
            // Dropping the license means a later OpenDocument on this instance creates and applies
            // a new one.
            m_ExcelLic = null;
        }
    }
}
