/*
 * Serves the framework's contacts as a table with a cursor. RefreshTable fills m_pContacts from
 * one of three sources: the parent's secondary contacts, the current group, or all contacts. It
 * then sorts the list, and m_iDBPos and m_pContact mark the current record. Open, Sort, SaveRecord
 * and DeleteRecord all end in RefreshTable, which keeps the cursor on the same contact while it is
 * still listed. Field reads and writes go through the contact field descriptors, but SetField only
 * holds the four name fields until SaveRecord writes them. Call Open before moving. A new record
 * takes AddRecord, then SetField calls, then SaveRecord or CancelRecord.
 */
using System;
using System.Collections;
using System.Globalization;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Phones;
using Act.Shared.Collections;

internal partial class SellazaAct7ContactTable
{
    public override bool Open()
    {
      // These are cleared first so that RefreshTable finds no current contact to keep; after Open
      // the table sits before its first record until a move.
      m_iDBPos    = -1;
      m_pContact  = null;

      return RefreshTable();
    }

    /// <summary>
    /// Orders the table by the field; until this is called it is CREATEDATE, newest first.
    /// </summary>
    public override bool Sort(string sField, bool bAscending)
    {
      // If the field is unknown, RefreshTable gets no descriptor for it, and the list keeps the
      // order it was retrieved in.
      m_sSortField      = sField;
      m_bSortAscending  = bAscending;

      return RefreshTable();
    }

    public override int GetCount() { return m_pContacts.Count; }

    public override bool MoveFirst() { return MoveToPos(0); }

    public override bool MoveNext() { return MoveToPos(m_iDBPos + 1); }

    public override bool MoveToPos(int iPos)
    {
      // An out-of-range position leaves the cursor where it was, which is how MoveNext ends a loop
      // past the last record.
      if (iPos < 0 || iPos >= m_pContacts.Count)
      {
        return false;
      }

      m_iDBPos    = iPos;
      m_pContact  = m_pContacts[iPos] as Contact;

      return true;
    }

    public override bool MoveToRecord(string sId)
    {
      for (int iIndex = 0; iIndex < m_pContacts.Count; iIndex++)
      {
        // The Guid's text is compared without case, so an id in upper- or lower-case hex finds the
        // same contact; the first match wins.
        if (string.Equals((m_pContacts[iIndex] as Contact).ID.ToString(), sId, StringComparison.OrdinalIgnoreCase))
        {
          return MoveToPos(iIndex);
        }
      }

      return false;
    }

    public virtual DBFieldDescriptor GetFieldDescriptor(string sFieldName)
    {
      return m_pActFW.Contacts.GetFieldDescriptor(sFieldName);
    }

    /// <summary>
    /// Phones as "+1 613-555-1212", dates as yyyy-MM-dd HH:mm:ss; an empty field gives "".
    /// </summary>
    public override string GetFieldAsString(string sFieldName)
    {
      string sResult = "";

      // A failure anywhere below is logged and leaves the result "", since each branch assigns
      // only after its call returns.
      try
      {
        DBFieldDescriptor pFieldDesc = GetFieldDescriptor(sFieldName);

        if (pFieldDesc == null || m_pContact == null)
        {
          sResult = "";
        }
        else if (pFieldDesc.ACTFieldType == FieldDataType.FieldPhone)
        {
          sResult = GetPhoneFieldAsString(pFieldDesc.ColumnName);
        }
        else if (pFieldDesc.ACTFieldType == FieldDataType.FieldDate || pFieldDesc.ACTFieldType == FieldDataType.FieldDateTime)
        {
          DateTime dtValue = GetFieldAsDate(sFieldName);

          // GetFieldAsDate answers with year 1900 for an empty or unreadable date, so any date in
          // that year reads as "".
          sResult = (dtValue.Year == 1900) ? "" : Module1.DateTimeToSellazaString(dtValue);
        }
        else
        {
          sResult = Convert.ToString(pFieldDesc.GetValue(m_pContact), CultureInfo.InvariantCulture);
        }
      }
      catch (Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::GetFieldAsString(" + sFieldName + ")");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return sResult;
    }

    /// <summary>
    /// 1900-01-01 stands for an empty date. With CHECK_SECONDARY_EDITDATE, EDITDATE is the newest
    /// edit date of the contact and its secondary contacts.
    /// </summary>
    public override DateTime GetFieldAsDate(string sFieldName)
    {
      // The year-1900 start doubles as "nothing found yet": the first non-null value replaces it
      // whatever it is, and later values replace it only when newer.
      DateTime dtResult = new DateTime(1900, 1, 1, 0, 0, 0);

      try
      {
        DBFieldDescriptor pFieldDesc = GetFieldDescriptor(sFieldName);

        if (pFieldDesc != null && m_pContact != null)
        {
          ArrayList pContacts = new ArrayList();

          pContacts.Add(m_pContact);

          if (m_bCheckSecondaryEditDate == true && pFieldDesc.ColumnName.Equals("EDITDATE"))
          {
            // For example, if one of the secondary contacts was edited after the contact itself,
            // EDITDATE answers with that secondary's later edit.
            pContacts.AddRange(m_pContact.SecondaryContacts);
          }

          foreach (Contact pContact in pContacts)
          {
            Object pValue = pFieldDesc.GetValue(pContact);

            // A value that is not a DateTime makes the cast throw; the catch below then returns
            // the newest date found before it.
            if (pValue != null && (dtResult.Year == 1900 || (DateTime)pValue > dtResult))
            {
              dtResult = (DateTime)pValue;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::GetFieldAsDate(" + sFieldName + ")");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return dtResult;
    }

    public override Int32 GetFieldAsInt(string sFieldName)
    {
      // Convert.ToInt32 rounds a double to the nearest whole number, with halves going to the even
      // one: 2.5 gives 2 and 3.5 gives 4.
      return Convert.ToInt32(InternalGetFieldAsDouble(GetFieldDescriptor(sFieldName), m_pContact));
    }

    /// <summary>
    /// The name fields wait in their caches until SaveRecord writes them.
    /// </summary>
    public override bool SetField(string sFieldName, string sValue)
    {
      // The names match case-sensitively: "firstname" in lower case is not cached and goes through
      // its descriptor instead.
      if (sFieldName.Equals("CONTACT"))
      {
        m_psFullName = sValue;
        return true;
      }
      else if (sFieldName.Equals("FIRSTNAME"))
      {
        m_psFirstName = sValue;
        return true;
      }
      else if (sFieldName.Equals("MIDDLENAME"))
      {
        m_psMiddleName = sValue;
        return true;
      }
      else if (sFieldName.Equals("LASTNAME"))
      {
        m_psLastName = sValue;
        return true;
      }

      DBFieldDescriptor pFieldDesc = GetFieldDescriptor(sFieldName);

      // SetPhoneField writes a phone field only when there is a current contact; otherwise the
      // value goes to InternalSetField with a null contact.
      if (pFieldDesc is PhoneNumberFieldDescriptor && m_pContact != null)
      {
        SetPhoneField(pFieldDesc as PhoneNumberFieldDescriptor, sValue, m_pContact);
        return true;
      }

      return InternalSetField(pFieldDesc, m_pContact, sValue);
    }

    public override bool AddRecord()
    {
      // The new contact is not in m_pContacts, and m_bAddingRecord lets RefreshTable keep it
      // current anyway until it is saved or cancelled.
      m_pContact        = m_pActFW.Contacts.CreateContact();
      m_bAddingRecord   = true;

      return EditRecord();
    }

    /// <summary>
    /// Writes the name parts given since EditRecord and stores the contact. A new contact joins
    /// the default group, and in a secondary table the parent's secondary contacts.
    /// </summary>
    public override bool SaveRecord()
    {
      // The result stays false when there is no current contact or anything below throws, even if
      // Update has already stored the contact.
      bool bResult = false;

      try
      {
        if (m_pContact != null)
        {
          string[] saNames = { "CONTACT", m_psFullName, "FIRSTNAME", m_psFirstName, "MIDDLENAME", m_psMiddleName, "LASTNAME", m_psLastName };

          for (int iIndex = 0; iIndex < saNames.Length; iIndex += 2)
          {
            // A name part holding "-" is not written, so the contact keeps its existing value for
            // it.
            if (saNames[iIndex + 1] != "-")
            {
              InternalSetField(GetFieldDescriptor(saNames[iIndex]), m_pContact, saNames[iIndex + 1]);
            }
          }

          m_pContact.Update();

          if (m_bAddingRecord == true)
          {
            if (m_gDefaultGroup != null)
            {
              m_gDefaultGroup.Contacts.Add(m_pContact);
            }

            if (m_bIsSecondary == true && m_pParentContact != null)
            {
              m_pParentContact.SecondaryContacts.Add(m_pContact);
            }

            // This is cleared before RefreshTable, so a new contact that the refreshed list does
            // not hold (one outside the current group, say) stops being current.
            m_bAddingRecord = false;
          }

          EditRecord();
          bResult = RefreshTable();
        }
      }
      catch (Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::SaveRecord()");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return bResult;
    }

    /// <summary>
    /// Drops the changes since the last save; a contact being added is dropped whole and the
    /// table goes back to its record.
    /// </summary>
    public override bool CancelRecord()
    {
      if (m_pContact != null)
      {
        m_pContact.CancelUpdate();
      }

      if (m_bAddingRecord == true)
      {
        m_bAddingRecord = false;
        m_pContact      = null;
        // m_iDBPos still holds the record from before AddRecord; when that was -1 the move fails
        // and no record is current.
        MoveToPos(m_iDBPos);
      }

      return EditRecord();
    }

    public override bool DeleteRecord(string sID, bool bDeleteChildren)
    {
      bool bResult = false;

      try
      {
        // An id that is not a Guid makes the constructor throw, which is logged and returns false.
        Contact pContact = m_pActFW.Contacts.GetContact(new Guid(sID));

        if (pContact != null)
        {
          if (bDeleteChildren == true)
          {
            foreach (Contact pSecondary in pContact.SecondaryContacts.ToArray())
            {
              m_pActFW.Contacts.DeleteContact(pSecondary);
            }
          }

          m_pActFW.Contacts.DeleteContact(pContact);

          // If the deleted contact was current, RefreshTable no longer finds it and drops it from
          // the cursor.
          bResult = RefreshTable();
        }
      }
      catch (Exception ex)
      {
        Module1.SellazaErrorLogWrite("Exception: SellazaAct7ContactTable::DeleteRecord(" + sID + ")");
        Module1.SellazaErrorLogWrite(ex.ToString(), ex);
      }

      GC.KeepAlive(this);

      return bResult;
    }

    /// <summary>
    /// Reads the table again in its order: the parent's secondary contacts, the members of the
    /// current group once a group list is set, or every contact. The table stays on its record
    /// while that is still in it.
    /// </summary>
    public override bool RefreshTable()
    {
      DBFieldDescriptor pSortDesc = GetFieldDescriptor(m_sSortField);
      // Without a descriptor for the sort field there is no comparer, and the list keeps its
      // retrieved order.
      IComparer         pOrder    = (pSortDesc != null) ? new FieldValueComparer(pSortDesc.ColumnName, m_bSortAscending) : null;

      if (m_bIsSecondary == true)
      {
        // RetrieveListByContact sorts by the comparer itself, so this branch needs no Sort call.
        m_pContacts.RetrieveListByContact(m_pParentContact, pOrder);
      }
      else if (m_gGroupsList != null && m_iOnGroup < m_gGroupsList.Count)
      {
        m_pContacts.RetrieveListByGroup(m_gGroupsList[m_iOnGroup] as Group);
        m_pContacts.Sort(pOrder);
      }
      else
      {
        m_pContacts.RetrieveList();
        m_pContacts.Sort(pOrder);
      }

      // IndexOf finds the same contact object in the new list, so the cursor follows it to its new
      // position after a sort.
      m_iDBPos = (m_pContact != null) ? m_pContacts.IndexOf(m_pContact) : -1;

      if (m_iDBPos == -1 && m_bAddingRecord == false)
      {
        m_pContact = null;
      }

      GC.KeepAlive(this);

      return true;
    }

    /// <summary>
    /// One field description per contact field, and with bIncludeWebInfo the web links'.
    /// </summary>
    public virtual ArrayList GetFieldList(bool bIncludeWebInfo)
    {
      return CreateFieldInfoList(m_pActFW.Contacts.Fields, (bIncludeWebInfo == true) ? GetWebInfoList() : null);
    }
}
