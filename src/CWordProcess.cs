/*
 * Puts an Aspose.Words document behind the same IDocAccess contract: open a file, read or update
 * built-in and custom document properties by name, save only after a real change, and list the
 * paths of linked images. Built-in and custom properties are looked up through the library's name
 * indexers, and CreatedTime is handled on its own. The document, dirty flag and error text are
 * shared by every method; CloseDocument resets them, and SaveDocument refreshes most fields before
 * writing back to the opened path.
 */
using Aspose.Words;
using Aspose.Words.Fields;
using Aspose.Words.Properties;
using Aspose.Words.Drawing;
using Aspose.Words.Saving;

using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Security.Policy;

namespace BcOfficeManaged
{
    class CWordProcess : IDocAccess, IDisposable
    {
        /// <summary>
        /// Null when nothing is open; CloseDocument only drops the reference.
        /// </summary>
        private Aspose.Words.Document m_WordDoc;
        private Aspose.Words.License m_WordLic;
        private string m_szOpenedDocument;
        private bool m_fIsDirty;
        private string m_szErrorDesc;
        

        /// <summary>
        /// Word Number maps to Type_Int and Double to Type_Double; any other Word type gives
        /// Type_Unknown, which ReadProperties reports as invalid.
        /// </summary>
        private PropertyTypes WordTypeToInternal(PropertyType wordType)
        {
            PropertyTypes eRes = PropertyTypes.Type_Unknown;
            switch (wordType)
            {
                case Aspose.Words.Properties.PropertyType.Boolean:
                    eRes = PropertyTypes.Type_Bool;
                    break;

                case Aspose.Words.Properties.PropertyType.DateTime:
                    eRes = PropertyTypes.Type_Date;
                    break;

                case Aspose.Words.Properties.PropertyType.Double:
                    eRes = PropertyTypes.Type_Double;
                    break;

                case PropertyType.Number:
                    eRes = PropertyTypes.Type_Int;
                    break;

                case PropertyType.String:
                    eRes = PropertyTypes.Type_String;
                    break;

                default:
                    break;
           }
            return eRes;
        }

        #region IDocAccess

        public AsposeEngineType GetEngineType()
        {
            return AsposeEngineType.AsposeWordDoc;
        }



        public OfficeResCode OpenDocument(string szPath)
        {
            OfficeResCode eRes = OfficeResCode.Res_OK;
            // Clears any previous document, the dirty flag and the old error text before loading.
            CloseDocument();
            m_szOpenedDocument = szPath;
            try
            {
                if (m_WordLic == null)
                {
                    m_WordLic = new Aspose.Words.License();
                    m_WordLic.SetLicense(BcOfficeEngine.m_Lic);
                }
                m_WordDoc = new Aspose.Words.Document(m_szOpenedDocument);
            }
            catch (Exception ex)
            {
                // CloseDocument runs before the message is stored because it nulls m_szErrorDesc;
                // the recorded path is cleared as well.
                CloseDocument();
                m_szErrorDesc = ex.Message;
                eRes = OfficeResCode.Res_CannotOpen;
            }
            return eRes;
        }

        /// <summary>
        /// Collects the full source paths of images that are linked rather than embedded. An
        /// exception stops the scan but still returns the paths found so far, with eRes left at
        /// Res_OK and the message kept for GetErrorDesc.
        /// </summary>
        public List<String> GetReferences(out OfficeResCode eRes)
        {
            eRes = OfficeResCode.Res_OK;
            List<String> lstRefs = new List<string>();
            if (m_WordDoc == null)
            {
                eRes = OfficeResCode.Res_NotOpened;
                return lstRefs;
            }
            try
            {
                // The true argument searches all descendant nodes, not only direct children, so
                // every shape in the document tree is visited.
                NodeCollection colInline = m_WordDoc.GetChildNodes(NodeType.Shape, true);
                foreach (Node node in colInline)
                {
                    Shape shape = node as Shape;
                    if (shape == null)
                    {
                        continue;
                    }

                    if (!shape.IsImage)
                    {
                        continue;
                    }
                    ImageData imgData = shape.ImageData;
                    if (imgData == null)
                    {
                        continue;
                    }
                    else if (imgData.IsLink)
                    {
                        string sPath = imgData.SourceFullName;
                        // Linked images with an empty or null source path are left out of the
                        // list.
                        if (!String.IsNullOrEmpty(sPath))
                        {
                            lstRefs.Add(sPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_szErrorDesc = ex.Message;
            }
            return lstRefs;
        }

        /// <summary>
        /// When true, SaveDocument leaves table-of-contents fields as they are instead of
        /// refreshing them.
        /// </summary>
        public bool DOCSkipTableUpdate { get; set; }

        /// <summary>
        /// Writes only when WriteProperties changed something; otherwise it returns Res_OK without
        /// checking whether a document is open.
        /// </summary>
        public OfficeResCode SaveDocument()
        {
            OfficeResCode eRes = OfficeResCode.Res_OK;
            if (m_fIsDirty)
            {
                if (m_WordDoc == null)
                {
                    eRes = OfficeResCode.Res_NotOpened;
                }
                else
                {
                    try
                    {
                        // The save options are built from the opened path, so the file is saved in
                        // the format that matches its extension.
                        SaveOptions saveOptions = SaveOptions.CreateSaveOptions(m_szOpenedDocument);
                        // Automatic field updating is turned off because the loop below refreshes
                        // the fields selectively; the last-printed time is left alone while the
                        // last-saved time is updated.
                        saveOptions.UpdateFields = false;
                        saveOptions.UpdateLastPrintedProperty = false;
                        saveOptions.UpdateLastSavedTimeProperty = true;

                        //Update fields
                        foreach (Field field in m_WordDoc.Range.Fields)
                        {
                            // Merge fields are never refreshed here.
                            if (field.Type == FieldType.FieldMergeField)
                            {
                                continue;
                            }
                            if (DOCSkipTableUpdate && (field.Type == FieldType.FieldTOC))
                            {
                                continue;
                            }
                            try
                            {
                                // A field that fails to update is skipped, so one bad field cannot
                                // stop the save.
                                field.Update();
                            }
                            catch
                            {
                            }
                        }

                        m_WordDoc.Save(m_szOpenedDocument, saveOptions);
                        // The flag is cleared only after a successful save, so a failed save keeps
                        // the changes pending.
                        m_fIsDirty = false;
                    }
                    catch (Exception ex)
                    {
                        m_szErrorDesc = ex.Message;
                        eRes = OfficeResCode.Res_CannotSave;
                    }
                }
            }
            return eRes;
        }

        /// <summary>
        /// Each entry starts invalid and becomes valid only when a supported value was read.
        /// CreatedTime is read directly as a date; other built-in and custom names go through the
        /// collection indexers. Always returns Res_OK once a document is open.
        /// </summary>
        public OfficeResCode ReadProperties(IProperties propList)
        {
            if (m_WordDoc == null)
            {
                return OfficeResCode.Res_NotOpened;
            }

            List<IProperty> lstProp = propList.GetProperties();
            BuiltInDocumentProperties docProp = m_WordDoc.BuiltInDocumentProperties;
            CustomDocumentProperties custProps = m_WordDoc.CustomDocumentProperties;
            foreach (IProperty prop in lstProp)
            {
                string sName = prop.Name;
                Aspose.Words.Properties.DocumentProperty wordProp = null;

                prop.IsValid = false;
                try
                {
                    if (prop.IsCustom)
                    {
                        // A name not found leaves wordProp null or throws; either way the entry
                        // stays invalid.
                        wordProp = custProps[sName];
                    }
                    else if (String.Compare(sName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        prop.PropertyValue = docProp.CreatedTime;
                        prop.PropType = PropertyTypes.Type_Date;
                        prop.IsValid = true;
                        continue;
                    }
                    else
                    {
                        wordProp = docProp[sName];
                    }
                    if (wordProp != null)
                    {
                        prop.PropType = WordTypeToInternal(wordProp.Type);
                        // For an unsupported Word type, PropType is still set to Type_Unknown, but
                        // the value is not copied and the entry stays invalid.
                        if(prop.PropType != PropertyTypes.Type_Unknown)
                        {
                            prop.PropertyValue = wordProp.Value;
                            prop.IsValid = true;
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
        /// Writes only entries marked valid, and only when the stored value differs. The new value
        /// is converted to the stored property's Word type, not the caller's PropType; missing
        /// properties are reported invalid and never created. Always returns Res_OK once a document
        /// is open.
        /// </summary>
        public OfficeResCode WriteProperties(IProperties propList)
        {
            if (m_WordDoc == null)
            {
                return OfficeResCode.Res_NotOpened;
            }
            List<IProperty> lstProp = propList.GetProperties();
            BuiltInDocumentProperties docProp = m_WordDoc.BuiltInDocumentProperties;
            CustomDocumentProperties custProps = m_WordDoc.CustomDocumentProperties;

            foreach (IProperty prop in lstProp)
            {
                if (prop.IsValid)
                {
                    string sName = prop.Name;
                    bool fUpdt = false;
                    Aspose.Words.Properties.DocumentProperty wordProp = null;
                    try
                    {
                        if (prop.IsCustom)
                        {
                            wordProp = custProps[sName];
                        }
                        else if (String.Compare(sName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // DateTime.Equals(object) is false for anything that is not a
                            // DateTime, so a string value always counts as changed and is
                            // converted and written.
                            if (docProp.CreatedTime.Equals(prop.PropertyValue) == false)
                            {
                                docProp.CreatedTime = Convert.ToDateTime(prop.PropertyValue);
                                m_fIsDirty = true;
                            }
                            // wordProp stays null on this path, so fUpdt is what keeps the entry
                            // valid in the else branch below.
                            fUpdt = true;
                        }
                        else
                        {
                            wordProp = docProp[sName];
                        }
                        if (wordProp != null)
                        {
                            // Boxed values are compared with Equals, so values of different types
                            // never match: an int 5 against a stored double 5.0 counts as a
                            // change, and 5.0 is written again with the dirty flag set.
                            if (wordProp.Value.Equals(prop.PropertyValue) == false)
                            {
                                Aspose.Words.Properties.PropertyType eType = wordProp.Type;
                                switch (eType)
                                {
                                    case Aspose.Words.Properties.PropertyType.Boolean:
                                        {
                                            bool fNewValue = Convert.ToBoolean(prop.PropertyValue);
                                            wordProp.Value = fNewValue;
                                            m_fIsDirty = true;
                                        }
                                        break;

                                    case Aspose.Words.Properties.PropertyType.DateTime:
                                        {
                                            DateTime dtNewValue = Convert.ToDateTime(prop.PropertyValue);
                                            wordProp.Value = dtNewValue;
                                            m_fIsDirty = true;
                                        }
                                        break;

                                    case Aspose.Words.Properties.PropertyType.Double:
                                        {
                                            double dblNewValue = Convert.ToDouble(prop.PropertyValue);
                                            wordProp.Value = dblNewValue;
                                            m_fIsDirty = true;
                                        }
                                        break;

                                    case Aspose.Words.Properties.PropertyType.Number:
                                        {
                                            // Convert.ToInt32 rounds to the nearest even number,
                                            // so 2.5 becomes 2 and 3.5 becomes 4.
                                            int nValue = Convert.ToInt32(prop.PropertyValue);
                                            wordProp.Value = nValue;
                                            m_fIsDirty = true;
                                        }
                                        break;

                                    case Aspose.Words.Properties.PropertyType.String:
                                        {
                                            string sNewValue = propList.ConvertValueToString(prop);
                                            wordProp.Value = sNewValue;
                                            m_fIsDirty = true;
                                        }
                                        break;

                                    default:
                                        prop.IsValid = false;
                                        break;

                                }
                            }
                        }
                        else
                        {
                            // No property was found, so the entry is valid only when it was
                            // CreatedTime.
                            prop.IsValid = fUpdt;
                        }
                    }
                    catch
                    {
                        prop.IsValid = false;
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
        /// Resetting the path, error text and dirty flag discards any unsaved changes.
        /// </summary>
        public void CloseDocument()
        {
            m_WordDoc = null;

            m_szOpenedDocument = null;
            m_szErrorDesc = null;
            m_fIsDirty = false;
        }

        public bool GetIsDirty()
        {
            return m_fIsDirty;
        }
        #endregion

        /// <summary>
        /// Closes the document and drops the license object, so the next OpenDocument sets the
        /// license again.
        /// </summary>
        public void Dispose()
        {
            CloseDocument();
            m_WordLic = null;
        }
    }
}
