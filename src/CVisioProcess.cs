/*
 * Wraps an Aspose.Diagram diagram behind IDocAccess so a caller can open a Visio file, read or
 * change its built-in and custom document properties by name, and save it back to the same path.
 * OpenDocument loads the diagram and sets the Aspose license once per instance. ReadProperties and
 * WriteProperties walk the caller's IProperties list and fill or apply each entry in place.
 * SaveDocument writes only after WriteProperties has really changed a value, which the shared
 * dirty flag records. Failures come back as OfficeResCode values, and the exception message is
 * kept for GetErrorDesc until the next CloseDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Diagram;

namespace BcOfficeManaged
{
    /// <summary>
    /// Holds at most one open diagram; OpenDocument always closes the previous one before loading
    /// the next.
    /// </summary>
    class CVisioProcess : IDocAccess, IDisposable
    {
        /// <summary>
        /// The loaded diagram, or null when nothing is open; ReadProperties, WriteProperties and
        /// SaveDocument test it to return Res_NotOpened.
        /// </summary>
        private Aspose.Diagram.Diagram m_VisioDoc;
        /// <summary>
        /// Created on the first OpenDocument and kept across later opens, so SetLicense runs once
        /// per instance until Dispose clears it.
        /// </summary>
        private License m_VisioLic;
        /// <summary>
        /// Path passed to OpenDocument; SaveDocument overwrites this same path and picks the save
        /// format from its extension.
        /// </summary>
        private string m_szOpenedDocument;
        /// <summary>
        /// Set to true only by WriteProperties when a stored value actually differs; reset by
        /// CloseDocument and by a successful save, and SaveDocument does nothing while it is false.
        /// </summary>
        private bool m_fIsDirty;
        /// <summary>
        /// Message of the last caught exception; CloseDocument clears it, so it survives only until
        /// the next open or close.
        /// </summary>
        private string m_szErrorDesc;

        /// <summary>
        /// Maps the four Visio custom property types to internal ones, with Visio Number becoming
        /// Type_Double rather than Type_Int; any other PropType yields Type_Unknown, which both
        /// ReadProperties and WriteProperties treat as an invalid property.
        /// </summary>
        private PropertyTypes VisioTypeToInternal(PropType visioType)
        {
            PropertyTypes eRes = PropertyTypes.Type_Unknown;
            switch (visioType)
            {
                case PropType.String:
                    eRes = PropertyTypes.Type_String;
                    break;

                case PropType.Date:
                    eRes = PropertyTypes.Type_Date;
                    break;

                case PropType.Bool:
                    eRes = PropertyTypes.Type_Bool;
                    break;

                case PropType.Number:
                    eRes = PropertyTypes.Type_Double;
                    break;

                default:
                    break;
           }
            return eRes;
        }

        #region IDocAccess

        public AsposeEngineType GetEngineType()
        {
            return AsposeEngineType.AsposeVisioDoc;
        }

        /// <summary>
        /// Returns Res_OK or Res_CannotOpen; on failure the instance is left closed, with only the
        /// error text set.
        /// </summary>
        public OfficeResCode OpenDocument(string szPath)
        {
            OfficeResCode eRes = OfficeResCode.Res_OK;
            // Releases any diagram already held so a reopen starts clean; this also clears the
            // dirty flag and the old error text.
            CloseDocument();
            m_szOpenedDocument = szPath;
            try
            {
                m_fIsDirty = false;
                // The license object is created and set only when this instance has none yet, so
                // repeated opens reuse it.
                if (m_VisioLic == null)
                {
                    m_VisioLic = new License();
                    m_VisioLic.SetLicense(BcOfficeEngine.m_Lic);
                }

                // Loading reads the file from the stored path; a missing or unreadable file throws
                // and is handled below.
                m_VisioDoc = new Aspose.Diagram.Diagram(m_szOpenedDocument);
            }
            catch (Exception ex)
            {
                // CloseDocument must run before the message is stored, because CloseDocument sets
                // m_szErrorDesc to null; it also clears the path recorded above.
                CloseDocument();
                m_szErrorDesc = ex.Message;
                eRes = OfficeResCode.Res_CannotOpen;
            }
            return eRes;
        }

        public bool DOCSkipTableUpdate { get; set; }

        /// <summary>
        /// Returns Res_OK without touching the file when nothing has changed, even if no diagram is
        /// open; Res_NotOpened arises only when changes are pending and the diagram is gone.
        /// </summary>
        public OfficeResCode SaveDocument()
        {
            OfficeResCode eRes = OfficeResCode.Res_OK;
            if (m_fIsDirty)
            {
                if (m_VisioDoc == null)
                {
                    eRes = OfficeResCode.Res_NotOpened;
                }
                else
                {
                    // The format follows the extension of the opened path: ".vsdm" in any letter
                    // case, such as "Plan.VSDM", keeps VSDM, and every other extension is written
                    // as VSDX.
                    Aspose.Diagram.SaveFileFormat saveFormat = Aspose.Diagram.SaveFileFormat.VSDX;
                    if (String.Compare(Path.GetExtension(m_szOpenedDocument), ".vsdm", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        saveFormat = Aspose.Diagram.SaveFileFormat.VSDM;
                    }
                    try
                    {
                        m_VisioDoc.Save(m_szOpenedDocument, saveFormat);
                        // The flag is cleared only after Save returns, so a failed save keeps the
                        // changes pending and a later call tries again.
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
        /// Fills each requested property in place and returns Res_OK once a diagram is open; the
        /// result for a single property is carried by its IsValid flag, which starts false and
        /// becomes true only when a value was found and read.
        /// </summary>
        public OfficeResCode ReadProperties(IProperties propList)
        {
            if (m_VisioDoc == null)
            {
                return OfficeResCode.Res_NotOpened;
            }

            // The list entries are the caller's objects, so the values, types and flags set below
            // are what the caller sees afterwards.
            List<IProperty> lstProp = propList.GetProperties();
            DocumentProperties visiodocProp = m_VisioDoc.DocumentProps;
            CustomPropCollection custProps = visiodocProp.CustomProps;

            foreach (IProperty prop in lstProp)
            {
                string sName = prop.Name;
                prop.IsValid = false;
                try
                {
                    if (prop.IsCustom)
                    {
                        // The whole collection is scanned without stopping at a match, so if two
                        // custom properties match the name case-insensitively, the later one
                        // decides the value, type and IsValid.
                        foreach (object obj in custProps)
                        {
                            // Entries that are not CustomProp objects are skipped rather than
                            // raising an exception.
                            CustomProp cp = obj as CustomProp;
                            if (cp == null)
                            {
                                continue;
                            }

                            // Names match ignoring case, so a request for "owner" reads a custom
                            // property stored as "Owner".
                            if (String.Compare(sName, cp.Name, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // PropType is assigned even for Type_Unknown, so an unsupported
                                // custom type leaves the entry with Type_Unknown and IsValid false
                                // from the default branch.
                                PropertyTypes ePropType = VisioTypeToInternal(cp.PropType);
                                prop.IsValid = true;
                                prop.PropType = ePropType;
                                switch (ePropType)
                                {
                                    case PropertyTypes.Type_String:
                                        prop.PropertyValue = cp.CustomValue.ValueString;
                                        break;

                                    case PropertyTypes.Type_Date:
                                        prop.PropertyValue = cp.CustomValue.ValueDate;
                                        break;

                                    case PropertyTypes.Type_Bool:
                                        prop.PropertyValue = cp.CustomValue.ValueBool;
                                        break;

                                    case PropertyTypes.Type_Double:
                                        prop.PropertyValue = cp.CustomValue.ValueNumber;
                                        break;

                                    default:
                                        prop.IsValid = false;
                                        break;

                                }
                            }
                        }
                    }
                    else
                    {
                        // The entry is assumed valid, and each recognised name below jumps to the
                        // next property, so reaching the final statement means the name matched
                        // nothing.
                        prop.IsValid = true;
                        
                        // Built-in names match ignoring case and are all typed as strings, apart
                        // from the four time properties further down.
                        if (String.Compare(sName, "AlternateNames", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.AlternateNames;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "BuildNumberCreated", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.BuildNumberCreated;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "BuildNumberEdited", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.BuildNumberEdited;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Category", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Category;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Company", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Company;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Creator", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Creator;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        // The caller-facing name "Description" reads the diagram's Desc property.
                        if (String.Compare(sName, "Description", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Desc;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "HyperlinkBase", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.HyperlinkBase;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Keywords", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Keywords;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Language", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Language;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Manager", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Manager;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Subject;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Template", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Template;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        if (String.Compare(sName, "Title", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.Title;
                            prop.PropType = PropertyTypes.Type_String;
                            continue;
                        }
                        // The time names differ from the diagram members they read: CreatedTime
                        // reads TimeCreated, LastEditedTime TimeEdited, LastSavedTime TimeSaved
                        // and LastPrinted TimePrinted, and all four are typed Type_Date.
                        if (String.Compare(sName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.TimeCreated;
                            prop.PropType = PropertyTypes.Type_Date;
                            continue;
                        }
                        if (String.Compare(sName, "LastEditedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.TimeEdited;
                            prop.PropType = PropertyTypes.Type_Date;
                            continue;
                        }
                        if (String.Compare(sName, "LastSavedTime", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.TimeSaved;
                            prop.PropType = PropertyTypes.Type_Date;
                            continue;
                        }
                        if (String.Compare(sName, "LastPrinted", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            prop.PropertyValue = visiodocProp.TimePrinted;
                            prop.PropType = PropertyTypes.Type_Date;
                            continue;
                        }
                        // No built-in name matched, so the entry is reported as invalid with its
                        // value and type untouched.
                        prop.IsValid = false;
                    }
                }
                catch
                {
                    // An exception affects only the current entry, which is marked invalid, and
                    // the loop goes on with the rest.
                    prop.IsValid = false;
                }
            }
            
            return OfficeResCode.Res_OK;
        }

        /// <summary>
        /// Writes only entries whose IsValid is true and leaves the others untouched; each value is
        /// compared with the stored one and assigned only when it differs, so writing back
        /// unchanged values leaves the dirty flag false and makes SaveDocument a no-op. Always
        /// returns Res_OK once a diagram is open; per-entry failures clear IsValid.
        /// </summary>
        public OfficeResCode WriteProperties(IProperties propList)
        {
            if (m_VisioDoc == null)
            {
                return OfficeResCode.Res_NotOpened;
            }
            List<IProperty> lstProp = propList.GetProperties();
            DocumentProperties visiodocProp = m_VisioDoc.DocumentProps;
            CustomPropCollection custProps = visiodocProp.CustomProps;

            foreach (IProperty prop in lstProp)
            {
                // Entries the caller marked invalid, for example ones ReadProperties could not
                // find, are skipped entirely.
                if (prop.IsValid)
                {
                    string sName = prop.Name;
                    CustomProp cp;
                    try
                    {
                        if (prop.IsCustom)
                        {
                            cp = null;
                            // Existing custom properties can only be updated: if no custom
                            // property has this name, the loop finishes without a change and the
                            // entry keeps IsValid true.
                            foreach (object obj in custProps)
                            {
                                cp = obj as CustomProp;
                                if (cp == null)
                                {
                                    continue;
                                }

                                if (String.Compare(sName, cp.Name, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // The target type comes from the stored Visio property, not
                                    // from prop.PropType, so the new value is converted to that
                                    // type; an int 3 written to a Number property becomes 3.0.
                                    PropertyTypes ePropType = VisioTypeToInternal(cp.PropType);
                                    CustomValue cv = cp.CustomValue;
                                    switch (ePropType)
                                    {
                                        case PropertyTypes.Type_String:
                                            {
                                                // Strings go through the caller's
                                                // ConvertValueToString, and the ordinal comparison
                                                // means a change in case only, such as "abc" to
                                                // "ABC", still counts as a change.
                                                string sNewValue = propList.ConvertValueToString(prop);
                                                if (String.Compare(sNewValue, cv.ValueString, StringComparison.Ordinal) != 0)
                                                {
                                                    cv.ValueString = sNewValue;
                                                    m_fIsDirty = true;
                                                }
                                            }
                                            break;

                                        case PropertyTypes.Type_Date:
                                            {
                                                // Convert.ToDateTime throws on a value it cannot
                                                // convert; the catch below then marks only this
                                                // entry invalid.
                                                DateTime dtNewValue = Convert.ToDateTime(prop.PropertyValue);
                                                // DateTime.Equals compares ticks only, so two values
                                                // that differ only in Kind count as equal and are
                                                // not rewritten.
                                                if (!dtNewValue.Equals(cv.ValueDate))
                                                {
                                                    cv.ValueDate = dtNewValue;
                                                    m_fIsDirty = true;
                                                }
                                            }
                                            break;

                                        case PropertyTypes.Type_Bool:
                                            {
                                                bool fNewValue = Convert.ToBoolean(prop.PropertyValue);
                                                if (fNewValue != cv.ValueBool)
                                                {
                                                    cv.ValueBool = fNewValue;
                                                    m_fIsDirty = true;
                                                }
                                            }
                                            break;

                                        case PropertyTypes.Type_Double:
                                            {
                                                double dblNewValue = Convert.ToDouble(prop.PropertyValue);
                                                // The comparison is exact, so a value that differs
                                                // only in the last bits of the double still counts
                                                // as a change and marks the document dirty.
                                                if (dblNewValue != cv.ValueNumber)
                                                {
                                                    cv.ValueNumber = dblNewValue;
                                                    m_fIsDirty = true;
                                                }
                                            }
                                            break;

                                        // A custom property of unsupported type cannot be written
                                        // and the entry is marked invalid; the stored value is
                                        // kept.
                                        default:
                                            prop.IsValid = false;
                                            break;
                                    }

                                }
                            }
                        }
                        else
                        {
                            #region
                            // Built-in strings use Convert.ToString, which turns a null value into
                            // an empty string; an empty string compared with a null stored value
                            // counts as a change, so "" is written and the dirty flag is set.
                            if (String.Compare(sName, "AlternateNames", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.AlternateNames, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.AlternateNames = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "BuildNumberCreated", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.BuildNumberCreated, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.BuildNumberCreated = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "BuildNumberEdited", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.BuildNumberEdited, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.BuildNumberEdited = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Category", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Category, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Category = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Company", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Company, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Company = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Creator", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Creator, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Creator = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            // The caller-facing name "Description" writes the diagram's Desc
                            // property.
                            if (String.Compare(sName, "Description", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Desc, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Desc = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "HyperlinkBase", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.HyperlinkBase, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.HyperlinkBase = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Keywords", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Keywords, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Keywords = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Language", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Language, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Language = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Manager", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Manager, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Manager = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Subject, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Subject = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Template", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Template, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Template = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "Title", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                string sNewValue = Convert.ToString(prop.PropertyValue);
                                if (String.Compare(sNewValue, visiodocProp.Title, StringComparison.Ordinal) != 0)
                                {
                                    visiodocProp.Title = sNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            // The four time names map to TimeCreated, TimeEdited, TimeSaved and
                            // TimePrinted, the same way as in ReadProperties.
                            if (String.Compare(sName, "CreatedTime", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                DateTime dtNewValue = Convert.ToDateTime(prop.PropertyValue);
                                if (!dtNewValue.Equals(visiodocProp.TimeCreated))
                                {
                                    visiodocProp.TimeCreated = dtNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "LastEditedTime", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                DateTime dtNewValue = Convert.ToDateTime(prop.PropertyValue);
                                if (!dtNewValue.Equals(visiodocProp.TimeEdited))
                                {
                                    visiodocProp.TimeEdited = dtNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "LastSavedTime", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                DateTime dtNewValue = Convert.ToDateTime(prop.PropertyValue);
                                if (!dtNewValue.Equals(visiodocProp.TimeSaved))
                                {
                                    visiodocProp.TimeSaved = dtNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            if (String.Compare(sName, "LastPrinted", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                DateTime dtNewValue = Convert.ToDateTime(prop.PropertyValue);
                                if (!dtNewValue.Equals(visiodocProp.TimePrinted))
                                {
                                    visiodocProp.TimePrinted = dtNewValue;
                                    m_fIsDirty = true;
                                }
                                continue;
                            }
                            // An unrecognised built-in name is reported back as invalid; nothing
                            // is written.
                            prop.IsValid = false;
                            #endregion
                        }
                    }
                    catch
                    {
                        // Conversion or assignment failures mark only this entry invalid; changes
                        // already applied to other entries, and the dirty flag, remain.
                        prop.IsValid = false;
                    }
                }
            }

            return OfficeResCode.Res_OK;
        }

        /// <summary>
        /// Sets both the value and the Visio type from the caller's PropType; Type_Int is stored as
        /// a Number after Convert.ToInt32, so 2.7 becomes 3 and 2.5 becomes 2 through banker's
        /// rounding, and Type_Double or any other type leaves custProp unchanged.
        /// </summary>
        private void SetCustomPropValue(CustomProp custProp, IProperty prop)
       {
            switch (prop.PropType)
            {
                case PropertyTypes.Type_Bool:
                    custProp.CustomValue.ValueBool = Convert.ToBoolean(prop.PropertyValue);
                    custProp.PropType = PropType.Bool;
                    break;

                case PropertyTypes.Type_Date:
                    custProp.CustomValue.ValueDate = Convert.ToDateTime(prop.PropertyValue);
                    custProp.PropType = PropType.Date;
                    break;

                case PropertyTypes.Type_Int:
                    custProp.CustomValue.ValueNumber = Convert.ToInt32(prop.PropertyValue);
                    custProp.PropType = PropType.Number;
                    break;

                case PropertyTypes.Type_String:
                    custProp.CustomValue.ValueString = Convert.ToString(prop.PropertyValue);
                    custProp.PropType = PropType.String;
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// Diagrams report no linked references: an empty list with Res_OK comes back whether or
        /// not a diagram is open.
        /// </summary>
        public List<string> GetReferences(out OfficeResCode eRes)
        {
            eRes = OfficeResCode.Res_OK;
            return new List<string>();
        }

        /// <summary>
        /// Can be called with nothing open. It disposes and nulls the diagram so later calls see
        /// Res_NotOpened, and it clears the error text, so GetErrorDesc returns null afterwards;
        /// pending unsaved changes are discarded.
        /// </summary>
        public void CloseDocument()
        {
            if (m_VisioDoc != null)
            {
                m_VisioDoc.Dispose();
                m_VisioDoc = null;
            }
            m_szOpenedDocument = null;
            m_szErrorDesc = null;
            m_fIsDirty = false;
        }

        public string GetErrorDesc()
        {
            return m_szErrorDesc;
        }

        /// <summary>
        /// True between a WriteProperties call that changed a value and the next successful
        /// SaveDocument or CloseDocument.
        /// </summary>
        public bool GetIsDirty()
        {
            return m_fIsDirty;
        }

        #endregion

        /// <summary>
        /// Closes the diagram and drops the license object, so any later OpenDocument creates and
        /// sets a new license.
        /// </summary>
        public void  Dispose()
        {
            CloseDocument();
            m_VisioLic = null;
        }
    }
}
