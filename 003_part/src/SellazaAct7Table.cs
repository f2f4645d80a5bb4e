/*
 * Defines a cursor-style record table interface over Act.Framework data and puts part of a contact
 * implementation on it. The interface covers open, sort, move, typed field reads and writes, and
 * add, edit, save, cancel and delete. The abstract base holds state shared by its default members:
 * the cursor position (-1 when there is no current record), the sort field and direction, a group
 * list with a current group index, and a flag that controls whether field lists are sorted. Its
 * protected helpers move values between a DBFieldDescriptor and plain types: strings are parsed
 * into the field's own type, images travel as JPEG bytes, and empty fields read as false or 0. The
 * contact table reads and writes its current contact through these helpers, joins group names, and
 * resolves web-info URLs for that contact. Many members catch exceptions, log them through Module1
 * and return a default value instead of throwing.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Import;
using Act.Framework.Interfaces;
using Act.Framework.Relations;
using Act.Framework.Security;
using Act.Framework.Phones;
using Act.Framework.SupplementalFiles;
using Act.Framework.MutableEntities;
using Act.Framework.Database;
using Act.Framework.Utilities;
using Act.Framework.Utilities.Text.Encoding;
using Act.Shared.Collections;


/// <summary>
/// Base for record tables. Subclasses implement the abstract cursor and field members. The virtual
/// members supply defaults that work only from the fields below.
/// </summary>
internal abstract class SellazaAct7Table
{
    // Data Memebers

      protected ActFramework m_pActFW;
      /// <summary>
      /// Cursor position. It is -1 when there is no current record. Both constructors start it at
      /// -1, and SetCurrentGroupIndex puts it back to -1 after re-sorting.
      /// </summary>
      protected int m_iDBPos;
      protected bool m_bAddingRecord;
      /// <summary>
      /// The sort defaults to CREATEDATE, descending. SetCurrentGroupIndex applies this field and
      /// direction again through Sort(string, bool).
      /// </summary>
      protected string m_sSortField;
      protected bool m_bSortAscending;
      protected string m_sSortTypes;
      /// <summary>
      /// May be null. In that case GetGroupCount returns -1 and MoveToGroup always fails. SetGroups
      /// stores the caller's list object itself, not a copy.
      /// </summary>
      protected ArrayList m_gGroupsList;
      protected Group m_gDefaultGroup;
      /// <summary>
      /// Index into m_gGroupsList, 0 by default. MoveToGroup checks it against the list bounds.
      /// SetCurrentGroupIndex stores whatever it is given, so callers must keep that value in range
      /// themselves.
      /// </summary>
      protected int m_iOnGroup;
      /// <summary>
      /// When true, CreateFieldInfoList sorts its lines. It changes only through
      /// SetFlag("SORTFIELDLIST", ...), whose flag name is matched after upper-casing.
      /// </summary>
      protected bool m_bSortFieldList;

      public SellazaAct7Table(ActFramework pActFW) 
      {
        m_pActFW        = pActFW;
        m_iDBPos        = -1;
        m_bAddingRecord = false;
        m_sSortField    = "CREATEDATE";
        m_bSortAscending= false;
        m_sSortTypes    = "";
        m_gGroupsList   = null;
        m_iOnGroup      = 0;
        m_gDefaultGroup = null;
        m_bSortFieldList= true;
      }

      /// <summary>
      /// Leaves m_pActFW null. SetPhoneField and GetPhoneFieldAsString dereference it, so they need
      /// a framework assigned before use.
      /// </summary>
      public SellazaAct7Table() 
      {
        m_pActFW        = null;
        m_iDBPos        = -1;
        m_bAddingRecord = false;
        m_sSortField    = "CREATEDATE";
        m_bSortAscending= false;
        m_sSortTypes    = "";
        m_gGroupsList   = null;
        m_iOnGroup      = 0;
        m_gDefaultGroup = null;
        m_bSortFieldList= true;
      }

      // ++ Pure Virtuals

        public abstract bool Open();
        /// <summary>
        /// The contact table ignores sTypes and forwards to the two-argument overload.
        /// </summary>
        public abstract bool Sort(string sTypes, string sField, bool bAscending);
        public abstract bool Sort(string sField, bool bAscending);
        public abstract ArrayList GetFieldList();
        public abstract int     GetCount();
        public abstract int     GetPos();
        public abstract bool    MoveFirst();
        public abstract bool    MoveNext();
        public abstract bool    MoveToPos(int iPos);
        public abstract bool    MoveToRecord(string sId);
        public abstract string  GetFieldAsString(string sFieldName);
        public abstract DateTime GetFieldAsDate(string sFieldName);
        public abstract Int32   GetFieldAsInt(string sFieldName);
        public abstract bool    GetFieldAsBool(string sFieldName);
        public abstract bool    SetField(string sFieldName, string sValue);
        public abstract bool    AddRecord();
        public abstract bool    EditRecord();
        public abstract bool    SaveRecord();
        public abstract bool    CancelRecord();
        public abstract bool    DeleteRecord(string sID, bool bDeleteChildren);
        public abstract bool    RefreshTable();

      // ++ Virtuals with default implementations
        public virtual bool Sort(sbyte cParentType, string sData, string sField, bool bAscending)
        {
          Module1.SellazaLogWrite("WARNING!! Using base class for Sort(char, String, String, bool) function!");

          // GC.KeepAlive(this) keeps this instance reachable up to this point, so the garbage
          // collector cannot reclaim it or run its finalizer while the call is still in progress.
          GC.KeepAlive(this);
          return false;
        }

        /// <summary>
        /// The default here returns -1. InternalGetFieldAsDouble returns 0 for an empty field, so
        /// the two defaults differ.
        /// </summary>
        public virtual double  GetFieldAsDouble(string sFieldName){ return -1; }

        public virtual byte[]  GetFieldAsBinary(string sName) { return null; }

        /// <summary>
        /// The defaults accept nothing and return false. The bool and DateTime overloads box their
        /// value to ValueType, so overriding only the ValueType overload covers all three. For
        /// example, SetField("X", true) becomes SetField("X", (ValueType)true).
        /// </summary>
        public virtual bool    SetField(string sFieldName, byte[] cbValue){ return false; }
        public virtual bool    SetField(string sFieldName, ValueType bValue){ return false; }
        public virtual bool    SetField(string sFieldName, bool bValue){ return SetField(sFieldName, (ValueType)bValue); }
        public virtual bool    SetField(string sFieldName, DateTime dValue){ return SetField(sFieldName, (ValueType)dValue); }
        /// <summary>
        /// Default completion does nothing and reports success.
        /// </summary>
        public virtual bool    CompleteRecord(string sID, bool bCompleteChildren, string sCode) { return true; }

      // Groups

        public virtual void  SetGroups(ArrayList gGroups) 
        {
          // Switching to a new group list always starts again at its first group.
          m_iOnGroup     = 0;
          m_gGroupsList  = gGroups;
        }

      // Flags

        public virtual bool SetFlag(string sFlag, bool bValue)
        {
          // Upper-casing makes flag names case-insensitive. Unknown flags are ignored but still
          // return true. A null sFlag throws here.
          sFlag     = sFlag.ToUpper();

          if (sFlag.Equals("SORTFIELDLIST"))
          {
            m_bSortFieldList = bValue;
          }

          return true;
        }

      // Default Group

        public virtual void SetDefaultGroup(Group gDefaultGroup)
        {
          m_gDefaultGroup = gDefaultGroup;
        }

      // Move to Group

        public virtual bool MoveToGroup( int iGroup)
        {
          ArrayList gGroups = m_gGroupsList;

          if (gGroups != null && iGroup >= 0 && iGroup < gGroups.Count)
          {        
            m_iOnGroup  = iGroup;
            return true;
          }
          else
          {
            m_iOnGroup = 0;
                        
            return false;
          }          
        }

      // Fix field type

        public virtual string FixFieldType(string sFieldName, string sFieldType)
        {
          return sFieldType;
        }

      // Fix Display Name

        public virtual string FixDisplayName(string sDisplayName)
        {
          return sDisplayName;
        }

      // Fix Memory

        public virtual void FixMemory()
        {
          // Forces a full collection, then blocks until pending finalizers have run.
          GC.Collect();
          GC.WaitForPendingFinalizers();
        }

      // GetGroupCount

        public virtual int GetGroupCount()
        {
          // -1 marks "no list set", which keeps it apart from an empty list, where the count is 0.
          int iCount = -1;
          ArrayList gGroups = m_gGroupsList;

          if (gGroups != null)
          {
            iCount = gGroups.Count;
          }

          return iCount;
        }

      // GetCurrentGroupIndex

        public virtual int GetCurrentGroupIndex()
        {
          return m_iOnGroup;
        }

        public virtual void SetCurrentGroupIndex(int iGroupIndex)
        {
          Module1.SellazaLogWrite("SellazaAct7Table::SetCurrentGroupIndex(" + iGroupIndex.ToString() + ") - m_iOnGroup = " + m_iOnGroup.ToString());

          // Nothing happens when the index is unchanged. The new index is stored before Sort runs,
          // so an override of Sort that reads m_iOnGroup works on the new group.
          if (iGroupIndex != m_iOnGroup)
          {
            Module1.SellazaLogWrite("Changing groups");
            m_iOnGroup = iGroupIndex;            
            Sort(m_sSortField, m_bSortAscending);
            // After the re-sort the cursor no longer points at a record, so callers need to move
            // before reading fields.
            m_iDBPos = -1;
          }

          GC.KeepAlive(this);
        }
      
      // Set Attachment

        public virtual bool SetAttachment(string sFileName, string sDisplayName)
        {
          // Default: attachments are not supported.
          return false;
        }
    
    // Convenience private utilities

        /*
        *  Convert System.Drawing.Bitmap to an array of bytes.
        */
        protected virtual byte[] InternalGetFieldAsBinary(DBFieldDescriptor pFieldDesc, Object pItem)
        {
          byte[] cbResult         = null;         
          Act.Framework.Database.FieldDataType eACTFieldType;

          try
          {
            if (pFieldDesc != null && pItem != null)
            {
              Object pImage = pFieldDesc.GetValue(pItem);

              if (pImage != null)
              {
                eACTFieldType = pFieldDesc.ACTFieldType;

                if (eACTFieldType == FieldDataType.FieldImage)
                {
                  MemoryStream pStream = new MemoryStream();

                  (pImage as Bitmap).Save(pStream, ImageFormat.Jpeg);

                  cbResult = pStream.ToArray();
                }
              }
            }
          }
          catch (Exception ex)
          {            
            Module1.SellazaErrorLogWrite("InternalGetFieldAsDouble(" + pFieldDesc.ColumnName + ")");
            Module1.SellazaErrorLogWrite(ex.ToString(), ex);
          }

          GC.KeepAlive(this);
          return cbResult;
        }
      
      // InternalSetField

      protected virtual bool InternalSetField(DBFieldDescriptor pFieldDesc, Object pItem, byte[] cbValue)
      {
        bool bResult = false;

        try
        {
          if (pFieldDesc != null)
          {
            if (pFieldDesc.ACTFieldType == Act.Framework.Database.FieldDataType.FieldImage)
            {
              // Create an image with memory stream
              Bitmap pImage = new Bitmap(new MemoryStream(cbValue));

              pFieldDesc.SetValue(pItem, pImage);
            }

            bResult = true;
          }
        }
        catch (Exception ex)
        {
          Module1.SellazaErrorLogWrite(ex.ToString(), ex);
        }

        GC.KeepAlive(this);
        return bResult;
      }
  
      protected virtual bool InternalSetField(DBFieldDescriptor pFieldDesc, Object pItem, ValueType bValue)
      {
        bool bResult = false;

        try
        {
          if (pFieldDesc != null)
          {
            Act.Framework.Database.FieldDataType eACTFieldType = pFieldDesc.ACTFieldType;

            // Currency and double fields are written as decimal, so a double 12.5 is stored as
            // 12.5m. Other values, such as a bool or a DateTime, pass through unchanged.
            if (eACTFieldType == FieldDataType.FieldCurrency || eACTFieldType == FieldDataType.FieldDouble )
            { // Have to convert to decimal
              ValueType pValue = Convert.ToDecimal(bValue);

              pFieldDesc.SetValue(pItem, pValue);
            }
            else 
            {
              pFieldDesc.SetValue(pItem, bValue);
            }

            bResult = true;
          }
        }
        catch (Exception ex)
        {
          Module1.SellazaErrorLogWrite(ex.ToString(), ex);
        }

        GC.KeepAlive(this);
        return bResult;
      }

      /// <summary>
      /// Parses the text into the field's own type before storing it. Number, currency and double
      /// use the invariant culture, so "12.50" parses the same on any machine locale. A parse
      /// failure throws before SetValue runs, so the field keeps its old value and the result is
      /// false.
      /// </summary>
      protected virtual bool InternalSetField(DBFieldDescriptor pFieldDesc, Object pItem, string sValue)
      {
        bool bResult = false;

        try
        {
          if (pFieldDesc != null)
          {
            Act.Framework.Database.FieldDataType eACTFieldType = pFieldDesc.ACTFieldType;
            Object pValue = sValue;

            // The text is turned into the field's own type; an empty text clears a field that
            // does not hold text.
            if ((sValue == null || sValue.Length == 0) &&
                eACTFieldType != FieldDataType.FieldCharacter && eACTFieldType != FieldDataType.FieldMemo)
            {
              pValue = null;
            }
            else if (eACTFieldType == FieldDataType.FieldNumber)
            {
              // Only whole numbers parse here. "3.5" throws a FormatException and ends in a false
              // result.
              pValue = Convert.ToInt32(sValue, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (eACTFieldType == FieldDataType.FieldCurrency || eACTFieldType == FieldDataType.FieldDouble)
            {
              pValue = Convert.ToDecimal(sValue, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (eACTFieldType == FieldDataType.FieldYesNo)
            {
              // Convert.ToBoolean accepts "True" or "false" in any letter case. Text such as "yes"
              // throws and gives false.
              pValue = Convert.ToBoolean(sValue);
            }
            else if (eACTFieldType == FieldDataType.FieldDate || eACTFieldType == FieldDataType.FieldDateTime)
            {
              // Only the first DateTime returned by Module1.StringToDateTimeArray is stored.
              pValue = Module1.StringToDateTimeArray(sValue)[0];
            }

            // Character, memo and any type not listed above receive the raw string. Empty text
            // therefore stays "" for those fields.
            pFieldDesc.SetValue(pItem, pValue);

            bResult = true;
          }
        }
        catch (Exception ex)
        {
          Module1.SellazaErrorLogWrite(ex.ToString(), ex);
        }

        GC.KeepAlive(this);
        return bResult;
      }

      /// <summary>
      /// Returns false for a null descriptor or item, an empty field, or a value that does not
      /// convert. For example, the string "yes" throws inside Convert.ToBoolean and ends as a
      /// logged false.
      /// </summary>
      protected virtual bool InternalGetFieldAsBool(DBFieldDescriptor pFieldDesc, Object pItem)
      {
        bool bResult = false;

        try
        {
          if (pFieldDesc != null && pItem != null)
          {
            Object pValue = pFieldDesc.GetValue(pItem);

            // An empty field reads as false.
            if (pValue != null)
            {
              bResult = Convert.ToBoolean(pValue);
            }
          }
        }
        catch (Exception ex)
        {
          Module1.SellazaErrorLogWrite("InternalGetFieldAsBool(" + pFieldDesc.ColumnName + ")");
          Module1.SellazaErrorLogWrite(ex.ToString(), ex);
        }

        GC.KeepAlive(this);
        return bResult;
      }

      /// <summary>
      /// Any numeric field value is widened to double, so a decimal 12.5m reads as 12.5. Values
      /// that do not convert are logged and read as 0.
      /// </summary>
      protected virtual double InternalGetFieldAsDouble(DBFieldDescriptor pFieldDesc, Object pItem)
      {
        double dResult = 0;

        try
        {
          if (pFieldDesc != null && pItem != null)
          {
            Object pValue = pFieldDesc.GetValue(pItem);

            // An empty field reads as 0.
            if (pValue != null)
            {
              dResult = Convert.ToDouble(pValue);
            }
          }
        }
        catch (Exception ex)
        {
          Module1.SellazaErrorLogWrite("InternalGetFieldAsDouble(" + pFieldDesc.ColumnName + ")");
          Module1.SellazaErrorLogWrite(ex.ToString(), ex);
        }

        GC.KeepAlive(this);
        return dResult;
      }

      /*
      * Set a Phone field, using a string, which might be null or empty
      */
      protected void SetPhoneField(PhoneNumberFieldDescriptor field, string sData, MutableEntity pEntity)
      {
        PhoneNumber  pPhone =  null;

        if (sData != null && sData.Length > 0)
        {
          pPhone = m_pActFW.PhoneManager.GetPhoneNumberFromString(sData, pEntity);
        }

        field.SetValue(pEntity, pPhone);
      }

      /*
      * Returns:  
      *    "+countrycode formatted number"
      *  Where formatted number are digits and dashes, etc.
      *  As an example, for significance, for home phone:  "+1 613-555-1212"
      */
      protected string GetPhoneFieldAsString(string sFieldName, MutableEntity pEntity)
      {
        PhoneNumber          pPhone                  = null;
        string               result                  = "";
        PhoneNumberFieldDescriptor pPhoneFieldDescriptor=  m_pActFW.PhoneManager.GetPhoneNumberFieldDescriptor(sFieldName);

        if (pPhoneFieldDescriptor != null)
        {
          pPhone      = pPhoneFieldDescriptor.GetValue(pEntity) as PhoneNumber;         

          if (pPhone != null)
          {
            int iCountryCode = pPhone.CountryCode;

            result  = "+" + iCountryCode.ToString() + " " + pPhone.FormattedNumber;
          }
        }
      
        return result;
      }

      /// <summary>
      /// Every part, including the last, is followed by "\n". For example, ("Phone", "PHONE", "7",
      /// "T", "ReadOnly") gives "Phone\nPHONE\n7\nT\nReadOnly\n". An empty flags part therefore
      /// ends the text in "\n\n".
      /// </summary>
      protected string CreateFieldInfo(string sDisplayName, 
                                       string sFieldName,
                                       string sFieldType,
                                       string sTableName,
                                       string sFlags)
      {
        return sDisplayName   + "\n" +
               sFieldName     + "\n" +          
               sFieldType     + "\n" +
               sTableName     + "\n" +
               sFlags         + "\n";
      }

      /*
      * One CreateFieldInfo line per field, then the extra lines; with SORTFIELDLIST they come in
      * the order of their display names.
      */
      protected ArrayList CreateFieldInfoList(System.Collections.Generic.IEnumerable<DBFieldDescriptor> pFields, ArrayList pExtra)
      {
        ArrayList pResult = new ArrayList();

        foreach (DBFieldDescriptor pFieldDesc in pFields)
        {
          // The type is written as the integer value of the FieldDataType enum, then passed
          // through FixFieldType.
          string sFieldType = ((int)pFieldDesc.ACTFieldType).ToString();

          pResult.Add(CreateFieldInfo(FixDisplayName(pFieldDesc.DisplayName),
                                      pFieldDesc.ColumnName,
                                      FixFieldType(pFieldDesc.ColumnName, sFieldType),
                                      pFieldDesc.TableName,
                                      ""));
        }

        if (pExtra != null)
        {
          // Extra lines are appended as given. They do not pass through FixDisplayName or
          // FixFieldType.
          pResult.AddRange(pExtra);
        }

        // Each line begins with its display name and a "\n", so ordering the text orders the
        // display names.
        if (m_bSortFieldList == true)
        {
          // The comparison ignores case, so "apple" sorts before "Banana", even though an ordinal
          // comparison that respected case would put "B" first.
          pResult.Sort(StringComparer.OrdinalIgnoreCase);
        }

        GC.KeepAlive(this);
        return pResult;
      }

      /// <summary>
      /// Each attachment getter accepts a name with or without the underscore, compared
      /// case-sensitively. An unknown name returns the same default as a null attachment: "" here,
      /// -1 for int, 1900-01-01 for date, false for bool, and 0 for double.
      /// </summary>
      protected string GetAttachmentFieldAsString(string sFieldName, Attachment pAttachment)
      {
        Module1.SellazaLogWrite("GetAttachmentFieldAsString(" + sFieldName + ")");

        if (pAttachment == null)
        {
          GC.KeepAlive(this);
          return "";
        }

        string sResult = "";

        if (sFieldName.Equals("ATTACHMENT_DISPLAYNAME") == true || 
            sFieldName.Equals("ATTACHMENTDISPLAYNAME")  == true )
        {
          sResult = pAttachment.DisplayName;
        }
        else if (sFieldName.Equals("ATTACHMENT_FILEEXTENSION") == true || 
                 sFieldName.Equals("ATTACHMENTFILEEXTENSION")  == true )
        {
          sResult = pAttachment.FileExtension;
        }
        else if (sFieldName.Equals("ATTACHMENT_FILENAME") == true || 
                 sFieldName.Equals("ATTACHMENTFILENAME")  == true )
        {
          sResult = pAttachment.FileName;
        }
        else if (sFieldName.Equals("ATTACHMENT_FILESIZEDISPLAY") == true || 
                 sFieldName.Equals("ATTACHMENTFILESIZEDISPLAY")  == true )
        {
          sResult = pAttachment.FileSizeDisplay;
        }
        else if (sFieldName.Equals("ATTACHMENT_FILETYPE") == true || 
                 sFieldName.Equals("ATTACHMENTFILETYPE")  == true )
        {
          sResult = pAttachment.FileType;
        }

        GC.KeepAlive(this);

        return sResult;
      }

      protected int GetAttachmentFieldAsInt(string sFieldName, Attachment pAttachment)
      {
        Module1.SellazaLogWrite("GetAttachmentFieldAsInt(" + sFieldName + ")");

        if (pAttachment == null)
        {
          GC.KeepAlive(this);
          return -1;
        }

        int iResult   = -1;

        if (sFieldName.Equals("ATTACHMENT_MATE") == true || 
            sFieldName.Equals("ATTACHMENTMATE")  == true )
        {
          iResult = (int) pAttachment.Mate;
        }

        GC.KeepAlive(this);
        return iResult;
      }

      protected DateTime GetAttachmentFieldAsDate(string sFieldName, Attachment pAttachment)
      {
        Module1.SellazaLogWrite("GetAttachmentFieldAsDate(" + sFieldName + ")");

        if (pAttachment == null)
        {
          GC.KeepAlive(this);
          // Midnight on 1900-01-01 stands for "no date", both for a null attachment and for an
          // unknown field name.
          return new DateTime(1900, 1, 1, 0, 0, 0);
        }

        DateTime dtResult = new DateTime(1900, 1, 1, 0, 0, 0);

        if (sFieldName.Equals("ATTACHMENT_LASTMODIFIED") == true || 
            sFieldName.Equals("ATTACHMENTLASTMODIFIED")  == true )
        {
          dtResult = pAttachment.LastModified;
        }

        GC.KeepAlive(this);
        return dtResult;
      }
      
      protected bool GetAttachmentFieldAsBool(string sFieldName, Attachment pAttachment)
      {
        Module1.SellazaLogWrite("GetAttachmentFieldAsBool(" + sFieldName + ")");

        if (pAttachment == null)
        {
          GC.KeepAlive(this);
          return false;
        }

        bool bResult = false;

        if (sFieldName.Equals("ATTACHMENT_PERSONAL") == true || 
            sFieldName.Equals("ATTACHMENTPERSONAL")  == true )
        {
          bResult = pAttachment.Personal;
        }

        GC.KeepAlive(this);

        return bResult;
      }

      protected double GetAttachmentFieldAsDouble(string sFieldName, Attachment pAttachment)
      {
        Module1.SellazaLogWrite("GetAttachmentFieldAsDouble(" + sFieldName + ")");

        if (pAttachment == null)
        {
          GC.KeepAlive(this);
          return 0;
        }

        double dResult   = 0;

        if (sFieldName.Equals("ATTACHMENT_FILESIZE") == true || 
            sFieldName.Equals("ATTACHMENTFILESIZE")  == true )
        {
          // The attachment's FileSize is converted to double, and the value is logged just below.
          dResult = pAttachment.FileSize;
        }

        Module1.SellazaLogWrite("dResult = " + dResult);

        GC.KeepAlive(this);
        return dResult;
      }
}

internal partial class SellazaAct7ContactTable : SellazaAct7Table
{
      public    bool m_bIsSecondary;
      
      protected SellazaAct7Lists.ListManager  m_pContacts;
      /// <summary>
      /// The contact that every field getter and setter of this table works on. The getters return
      /// their defaults while it is null.
      /// </summary>
      protected Contact                   m_pContact;
      /// <summary>
      /// The name fields start as "-", which is also the value EditRecord puts back.
      /// </summary>
      protected string                    m_psFullName;
      protected string                    m_psFirstName;
      protected string                    m_psMiddleName;
      protected string                    m_psLastName;
      protected Contact                   m_pParentContact;      
      /// <summary>
      /// Set only through the "CHECK_SECONDARY_EDITDATE" flag, matched case-sensitively.
      /// </summary>
      protected bool                      m_bCheckSecondaryEditDate;

    public SellazaAct7ContactTable(ActFramework pActFW) : base(pActFW) 
    {
      m_pContacts               = null;
      m_pContact                = null;
      m_pContacts               = new SellazaAct7Lists.ListManager(pActFW, 'C');
      m_psFullName              = "-";
      m_psFirstName             = "-";
      m_psMiddleName            = "-";
      m_psLastName              = "-";
      m_bIsSecondary            = false;
      m_pParentContact          = null;
      m_bCheckSecondaryEditDate = false;
    }

    /// <summary>
    /// Unlike the framework constructor, this leaves the framework, the contact list manager and
    /// the name fields null.
    /// </summary>
    public SellazaAct7ContactTable()
    {
      m_pContacts   = null;
      m_pContact    = null;
    }

    public override bool Sort(string sTypes, string sField, bool bAscending) { return Sort(sField, bAscending); }

    public override ArrayList GetFieldList(){ return GetFieldList(true); }

    /// <summary>
    /// Builds one read-only field-info line per URL template, across all URL groups. Each field
    /// name is "GroupName.URLName" and the table name is "WEBINFO". If building the ContactURLs
    /// fails, the result is null. A failure later in the loops returns the lines already added.
    /// </summary>
    public virtual ArrayList GetWebInfoList()
    {
      int iOuterIndex, iOuterCount, iInnerCount, iInnerIndex;
      MutableEntityURLGroup pURLGrp                 = null;
      MutableEntityURL      pURL                    = null;
      ArrayList             result                  = null;

      // This same text goes into the field-type slot of every line built below.
      int iWebInfoGoupId                      = 1;
      string sWebInfoGroupID                  = iWebInfoGoupId.ToString();

      try
      {
        ContactURLs pURLs             = new ContactURLs(m_pActFW.Preferences.UserPreferences, "", m_pActFW.Contacts);      
        string      sFlags            ="ReadOnly";
        string      sTableName        = "WEBINFO";
        string      sAttachment       = sWebInfoGroupID;
        result                        = new ArrayList();
        pURLGrp                       = null;
        pURL                          = null;
        iOuterCount                   = pURLs.MutableEntityURLGroups.Count;
        iOuterIndex                   = 0;
        iInnerCount                   = 0;
        iInnerIndex                   = 0;

        string sGroupName             = null;

        for (iOuterIndex = 0; iOuterIndex < iOuterCount; iOuterIndex++)
        {
          pURLGrp                 = pURLs.MutableEntityURLGroups[iOuterIndex] as MutableEntityURLGroup;
          sGroupName              = pURLGrp.Name;
          iInnerCount             = pURLGrp.MutableEntityURLs.Count;

          for (iInnerIndex = 0; iInnerIndex < iInnerCount; iInnerIndex++)
          {
            pURL                      = pURLGrp.MutableEntityURLs[iInnerIndex] as MutableEntityURL;
            string sDisplay           = pURL.Name;
            string sURL               = pURL.SourceURL;
            string sFieldInfo         = CreateFieldInfo(sDisplay, sGroupName + "." + sDisplay, sAttachment, sTableName, sFlags);

            result.Add(sFieldInfo);
          }
        }
      }
      catch(Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::GetWebInfoList()");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return result;
    }
    
    /// <summary>
    /// Returns -1 when there is no current record.
    /// </summary>
    public override int GetPos() { return m_iDBPos; }    

    public override bool GetFieldAsBool(string sFieldName)
    {
      // There is no try block here, so an exception from the descriptor lookup reaches the caller.
      // Conversion errors are caught inside the helper.
      return InternalGetFieldAsBool(GetFieldDescriptor(sFieldName), m_pContact);
    }

    /// <summary>
    /// Errors from the descriptor lookup are caught here, and conversion errors inside the helper.
    /// Either way the result falls back to 0.
    /// </summary>
    public override double GetFieldAsDouble(string sFieldName)
    {
      double pNumber = 0.0;

      try
      {
        // Lookup the field name, and call the standard function
        pNumber = InternalGetFieldAsDouble(GetFieldDescriptor(sFieldName), m_pContact);
      }
      catch (Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::GetFieldAsDouble(String)");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return pNumber;
    }

    public override byte[] GetFieldAsBinary(string sFieldName)
    {
      byte[] cbResult   = null;
      
      try 
      {
        cbResult    = InternalGetFieldAsBinary(GetFieldDescriptor(sFieldName), m_pContact);
      }
      catch (Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::GetFieldAsBinary(String)");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return cbResult;
    }

    /// <summary>
    /// Writes to the current contact. A field name without a descriptor gives false.
    /// </summary>
    public override bool SetField(string sFieldName, byte[] cbValue)
    {   
      return InternalSetField(GetFieldDescriptor(sFieldName), m_pContact, cbValue);            
    }
  
    public override bool SetField(string sFieldName, ValueType dValue)
    {   
      return InternalSetField(GetFieldDescriptor(sFieldName), m_pContact, dValue);            
    }

    /// <summary>
    /// Leaves the contact untouched and always succeeds. It only resets the cached names.
    /// </summary>
    public override bool EditRecord()
    {
      // We need to do these, because otherwise, when you go to a new record UI change 
      // does not get to update itself.
      m_psFullName                  = "-";
      m_psFirstName                 = "-";
      m_psMiddleName                = "-";
      m_psLastName                  = "-";

      return true;
    }

    public virtual string GetPhoneFieldAsString(string sFieldName)
    {
      return GetPhoneFieldAsString("TBL_CONTACT." + sFieldName, m_pContact);
    }

    public Contact GetContact() { return m_pContact; }

    public void SetParentContact(Contact pContact)
    {
      m_pParentContact    = pContact;
    }

    /// <summary>
    /// The contact flag is matched before any upper-casing. Every other flag goes to the base,
    /// which upper-cases it.
    /// </summary>
    public override bool SetFlag(string sFlag, bool bValue)
    {
      if (sFlag.Equals("CHECK_SECONDARY_EDITDATE") == true)
      {
        m_bCheckSecondaryEditDate = bValue;
        return true;
      }

      return base.SetFlag(sFlag, bValue);
    }

    /// <summary>
    /// Joins group names with ";". Regular groups come first, then, if requested, dynamic ones. For
    /// example, regular "Sales" and "East" with dynamic "Hot" give "Sales;East;Hot". A contact in
    /// no groups gives "", and a name found in both lists appears twice.
    /// </summary>
    public string GetGroupNames(bool bIncludeDynamic)
    {
      int     iIndex, iCount;
      string  sResult;

      sResult         = "";

      iCount          = -1;
      iIndex          = 0;
    
      // Add normal groups
      SellazaAct7Lists.ListManager pGroupsList  = new SellazaAct7Lists.ListManager(m_pActFW, 'G');
      
      pGroupsList.RetrieveListByContact(m_pContact, null);      
      
      iCount        = pGroupsList.Count;
      for (iIndex = 0; iIndex < iCount; iIndex++)
      {
        Act.Framework.Groups.Group pGroup = pGroupsList[iIndex] as Act.Framework.Groups.Group;
      
        // The separator is added only once the text is non-empty, so the result never starts with
        // ";".
        if (sResult.Equals("") == false)
        {
          sResult = sResult + ";";
        }

        sResult = sResult + pGroup.Name;
      }

      // Check if we need to add dynamic groups
      if (bIncludeDynamic == true)
      {
        pGroupsList         = new SellazaAct7Lists.ListManager(m_pActFW, 'g');
      
        pGroupsList.RetrieveListByContact(m_pContact, null);      
      
        iCount              = pGroupsList.Count;

        Module1.SellazaLogWrite("GetGroupNames() Retrieving dynamic groups (" + iCount + ")");

        for (iIndex = 0; iIndex < iCount; iIndex++)
        {
          Act.Framework.Groups.Group pGroup = pGroupsList[iIndex] as Act.Framework.Groups.Group;
      
          if (sResult.Equals("") == false)
          {
            sResult = sResult + ";";
          }

          sResult = sResult + pGroup.Name;
        }
      }

      GC.KeepAlive(this);

      return sResult;
    }

    /// <summary>
    /// Returns one "Name\tURL" line per usable URL template, with lines joined by "\r\n". A
    /// template is used when it has no fields, or when at least one of its fields has a non-empty
    /// value. Fields starting with "MY." are read from the user's own record, and all others from
    /// the current contact.
    /// </summary>
    public string GetWebInfo()
    {
      string              result          = "";
      string              source;
      int                 iURLGroupIndex  = 0;
      int                 iURLGroupsCount = 0;
      MutableEntityURL    currentURL      = null;
      MutableEntityURLGroup urlGrp        = null;
      int                 ignored         = 0;
      int                 used            = 0;
      bool                bGoodURL;
      ArrayList           pFieldList;
      string              sResolvedURL;
      string              sURLName;
      string              sFieldName;
      int                 iFieldsCount;
      int                 iFieldIndex;
      int                 iURLFieldsCount;
      int                 iURLFieldIndex;
      // The own record and the URL collection are fetched outside the try block, so their failures
      // reach the caller.
      Contact             myContact                     = m_pActFW.Contacts.GetMyRecord();


      ContactURLs    urlCollection     = new ContactURLs(m_pActFW.Preferences.UserPreferences, "", m_pActFW.Contacts);      

      try 
      {
        iURLGroupsCount              = urlCollection.MutableEntityURLGroups.Count;

        while (iURLGroupIndex < iURLGroupsCount) 
        {
          urlGrp                     = urlCollection.MutableEntityURLGroups[iURLGroupIndex] as MutableEntityURLGroup;

          iURLFieldsCount            = urlGrp.MutableEntityURLs.Count;
          iURLFieldIndex             = 0;

          while (iURLFieldIndex < iURLFieldsCount) 
          {
            currentURL                = urlGrp.MutableEntityURLs[iURLFieldIndex] as MutableEntityURL;
            sURLName                  = currentURL.Name;
            source                    = currentURL.SourceURL;

            used++;

            // Binds each URL template to the current contact before its fields are read.
            currentURL.MutableEntity  = m_pContact;
            bGoodURL                  = false;

            // Remove the "Contact." alias. We don't want url to refer to an alias 
            source                    = MutableEntityURL.ReplaceFieldAliasWithFieldNames(m_pContact.Fields, source);
            pFieldList                = MutableEntityURL.ExtractFieldsFromString(source);
            iFieldsCount              = pFieldList.Count;
            
            iFieldIndex               = 0;
            while (iFieldIndex < iFieldsCount) 
            {
              sFieldName              = pFieldList[iFieldIndex] as string;
              string sValue;
              Contact pContact;

              // Case-insensitive: "my.City" and "MY.City" both read from the user's own record.
              if (sFieldName.ToUpper().StartsWith("MY.") == true)
              {
              	pContact              = myContact;
              }
              else
              {
                pContact              = m_pContact;
              }

              sValue                  = MutableEntityURL.GetFieldValue(pContact, sFieldName);

              if (sValue != null && sValue.Equals("") == false)
              {
                bGoodURL              = true;
                // One non-empty field is enough to keep the URL. For example, an empty company
                // field does not matter when another field the URL uses has a value.
                break;  // we break the while
              }

              iFieldIndex++;
            }

            if (iFieldsCount == 0 || bGoodURL == true)
            {
              // A resolved URL that comes back null or empty is dropped without being counted as
              // ignored.
              sResolvedURL            = MutableEntityURL.GetResolvedURL(m_pContact , source,source,"+");
      
              if (sResolvedURL != null && !(sResolvedURL.Equals("")))
              {
                sResolvedURL = sURLName + "\t" + sResolvedURL;
            
                if (result.Length > 0) 
                {
                  result =  result + "\r\n" + sResolvedURL;
                }
                else 
                {
                  result = sResolvedURL;
                }
              }
            }
            else
            {
              // Counts only templates whose fields were all empty. Together with used, it appears
              // only in the log line below.
              ignored++;
            }

            iURLFieldIndex++;
          }

          iURLGroupIndex++;
        }

        Module1.SellazaLogWrite("Found " + used + " urls, " + ignored + " ignored");
      }
      catch(Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::GetWebInfo(void)");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return result;
    }
}
