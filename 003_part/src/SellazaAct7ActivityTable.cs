/*
 * Presents the framework's activities as a table with a cursor. RefreshTable reads every activity
 * into m_pActivities, drops those IsInTable rejects and sorts the rest by the chosen field; the
 * Move methods then set m_iDBPos and m_pActivity. Getters read fields of the current activity and
 * turn special names such as contact links, groups, exception dates and recurrence settings into
 * tab- or semicolon-joined strings; the string, date and double getters log failures instead of
 * throwing. Setters write to the ActivityTemplate while AddRecord's new record is open, and to the
 * current activity otherwise. SaveRecord schedules or updates that record, refreshes the rows and,
 * for a new record, moves to it. SetFlag only stores filter values and an occurrence time that
 * RefreshTable and DeleteRecord read later, so a flag takes effect at the next refresh.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using System.Windows.Forms;

using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Histories;
using Act.Framework.Groups;
using Act.Framework.Security;
using Act.Framework.SupplementalFiles;
using Act.Shared.Collections;
using SellazaAct7Lists;


internal class SellazaAct7ActivityTable : SellazaAct7Table
{
    /// <summary>
    /// The rows of the table, refilled by RefreshTable; m_iDBPos indexes it and MoveToPos reads
    /// m_pActivity from it.
    /// </summary>
    protected SellazaAct7Lists.ListManager m_pActivities;

    /// <summary>
    /// The activity at m_iDBPos, or null when the cursor is on no row, as after Open or when a
    /// refresh no longer finds it.
    /// </summary>
    protected Activity m_pActivity;
	/// <summary>
	/// The unsaved record that AddRecord creates; setters write here while m_bAddingRecord is true,
	/// and SaveRecord schedules it.
	/// </summary>
	protected ActivityTemplate m_pActivityTemplate;

	protected SellazaActivityListSplit m_pActivityListSplit;

	protected SellazaAct7Lists.ListManager m_pEvents;

	/// <summary>
	/// Recurrence day type and day that SetField buffers until UpdateDayAndDayType applies both
	/// together; -1 means not given.
	/// </summary>
	protected int m_iRecurDayType;
	protected int m_iRecurDay;
	/// <summary>
	/// When true, IsInTable drops cleared activities.
	/// </summary>
	protected bool m_bFilterCleared;

	/// <summary>
	/// Contact id from PARENTID=; when it is not empty, only activities linked to this contact pass
	/// IsInTable.
	/// </summary>
	protected string m_psParentId;

	/// <summary>
	/// Start time of the one occurrence that the next DeleteRecord removes from a recurring
	/// activity; it is reset to 1900 after each delete.
	/// </summary>
	protected DateTime m_dtExceptionStartTime;
	/// <summary>
	/// Organizer user id from SYNCACCESSORID=; when it is not empty, only activities organized by
	/// that user pass IsInTable.
	/// </summary>
	protected string m_psSyncAccessorId;

	/// <summary>
	/// Bounds of the date window set by STARTFILTER= and ENDFILTER=; year 1900 means that side is
	/// open.
	/// </summary>
	protected DateTime m_dtStartFilter;
	protected DateTime m_dtEndFilter;

	protected string m_sLastDatabase;

	protected int m_iOnEvent;


	public SellazaAct7ActivityTable(ActFramework pActFW) : base(pActFW)
	{
		m_pActivities = new SellazaAct7Lists.ListManager(pActFW, 'A');
		m_pActivity = null;
		m_pActivityTemplate = null;
		// -1: no recurrence day given; 1900-01-01: no date given.
		m_iRecurDayType = -1;
		m_iRecurDay = -1;
		m_bFilterCleared = false;
		m_psParentId = null;
		m_psSyncAccessorId = null;
		m_dtExceptionStartTime = new DateTime(1900, 1, 1, 0, 0, 0);
		m_dtStartFilter = new DateTime(1900, 1, 1, 0, 0, 0);
		m_dtEndFilter = new DateTime(1900, 1, 1, 0, 0, 0);
	}

	public override bool Sort(
		string sField,
		bool bAscending)
	{
		// "01567" lists the default activity type ids, one digit each; IsInTable keeps an activity
		// when its type id appears in this string.
		return Sort("01567", sField, bAscending);
	}


	public override int GetPos()
	{
		Module1.SellazaLogWrite("SellazaAct7ActivityTable::GetPos() returning" + m_iDBPos.ToString());

		// GC.KeepAlive keeps this object reachable up to this point of the method; the same call
		// closes most methods here.
		GC.KeepAlive(this);
		return m_iDBPos;
	}

	public override Double GetFieldAsDouble(
		string sFieldName)
	{
		Double dValue = 0.0;
		try {
			// Attachment fields are read from the activity's attachment, not through a field
			// descriptor; with no current activity, reading Attachment throws and the catch below
			// leaves 0.0.
			if (sFieldName.StartsWith("ATTACHMENT") == true) {
				dValue = GetAttachmentFieldAsDouble(sFieldName,
													m_pActivity.Attachment);
			}
			else {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				dValue = InternalGetFieldAsDouble(pDescriptor, m_pActivity);
			}
		}
		catch (Exception e) {
			Module1.SellazaErrorLogWrite("Exception: SellazaAct7Activity::GetFieldAsDouble(String)",
							 null);
			Module1.SellazaErrorLogWrite(e.ToString(), e);
		}

		GC.KeepAlive(this);
		return dValue;
	}

	public override bool SetField(
		string sFieldName,
		ValueType bValue)
	{
		bool bRetval=false;

		if (sFieldName != null) {
			// RECURDAYTYPE and RECURDAY wait for SaveRecord to write them to the recurrence spec.
			if (sFieldName.Equals("RECURDAYTYPE")) {
				// Convert.ToInt32 takes any boxed number here, so a double 2.0 becomes 2; the
				// method has no catch, so a value that cannot convert throws to the caller.
				m_iRecurDayType = Convert.ToInt32(bValue);
				bRetval = true;
			}
			else if (sFieldName.Equals("RECURDAY")) {
				m_iRecurDay = Convert.ToInt32(bValue);
				bRetval = true;
			}
			else if (m_bAddingRecord) {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				bRetval = InternalSetField(pDescriptor,
										   m_pActivityTemplate,
										   bValue);
			}
			else {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				bRetval = InternalSetField(pDescriptor,
										   m_pActivity,
										   bValue);
			}
		}

		return bRetval;
	}

	// overload to handle bool fields
    public override bool SetField(
        string sFieldName,
        bool bValue)

    {

        bool bRetval = false;

        if (sFieldName != null)
        {
            // The endless recurrence flag lives on the recurrence spec and is set directly.
            if (sFieldName.Equals("ISRECURENDLESS"))
            {
                if (m_bAddingRecord)
                {
                    m_pActivityTemplate.RecurSpec.IsEndless = bValue;
                }
                else
                {
                    m_pActivity.RecurSpec.IsEndless = bValue;
                }
                bRetval = true;

            } else if (m_bAddingRecord)  
            {
                FieldDescriptor pDescriptor;
                pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
                bRetval = InternalSetField(pDescriptor,
                                           m_pActivityTemplate,
                                           bValue);
            }
            else
            {
                FieldDescriptor pDescriptor;
                pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
                bRetval = InternalSetField(pDescriptor,
                                           m_pActivity,
                                           bValue);
            }
        }
        return bRetval;
    }

	// overload to handle date fields

    public override bool SetField(
            string sFieldName,
            DateTime dValue)

    {

        bool bRetval = false;

        if (sFieldName != null)
        {
            // The recurrence end date is set on the recurrence spec directly, not through a field
            // descriptor.
            if (sFieldName.Equals("RECURENDDATE"))
            {
                if (m_bAddingRecord)
                {
                    m_pActivityTemplate.RecurSpec.EndDate = dValue;
                }
                else
                {
                    m_pActivity.RecurSpec.EndDate = dValue;
                }
                bRetval = true;

            }
            else if (m_bAddingRecord)
            {
                FieldDescriptor pDescriptor;
                pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
                bRetval = InternalSetField(pDescriptor,
                                           m_pActivityTemplate,
                                           dValue);
            }
            else
            {
                FieldDescriptor pDescriptor;
                pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
                bRetval = InternalSetField(pDescriptor,
                                           m_pActivity,
                                           dValue);
            }
        }
        return bRetval;
    }

    public override bool SetField(
		string sFieldName,
		string sValue)
	{
		bool bRetval=false;

		if (sFieldName != null) {
			// These names are not plain fields: contact links, exception dates, the organizer and
			// groups each have a helper that turns the string into framework objects.
			if (sFieldName.Equals("CLXCONTACTLINKS") ||
				sFieldName.Equals("ACTIVITYCONTACTS")) {
				bRetval = SetContactLinks(sValue);
			}
			else if (sFieldName.Equals("EXCEPTIONDATES")) {
				// SetExceptionDates may save a record that is being added, so after this call
				// m_bAddingRecord can be false.
				SetExceptionDates(sValue);

				bRetval = true;
			}
			else if (sFieldName.Equals("ORGANIZEUSERID")) {
				bRetval = SetOrganizer(sValue);
			}
			else if (sFieldName.Equals("CLXGROUPS") ||
					 sFieldName.Equals("CLXGROUPS_DYNAMIC")) {
				bRetval = SetGroupNames(sValue);
			}
			else if (m_bAddingRecord) {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				bRetval = InternalSetField(pDescriptor,
										   m_pActivityTemplate,
										   sValue);
			}
			else {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				bRetval = InternalSetField(pDescriptor,
										   m_pActivity,
										   sValue);

			}
		}
		return bRetval;
	}

	public override bool EditRecord()
	{
		return true;
	}


	public override bool SetFlag(
		string sFlag,
		bool bValue)
	{
		// Each flag only stores a value; the filters take effect at the next RefreshTable, which
		// Sort and Open also run.
		if (sFlag.Equals("FILTER_CLEARED") == true) {
			m_bFilterCleared = bValue;
		}
		else if (sFlag.StartsWith("PARENTID=") == true) {
			// The prefix "PARENTID=" is 9 characters long, so Substring(9) keeps the id after it;
			// the other prefixes are cut by their own lengths: 10, 15, 12 and 10.
			m_psParentId = sFlag.Substring(9);
		}
		else {
			if (sFlag.StartsWith("STARTTIME=") == true) {
				DateTime []dtExceptionTimes;
				// Only the first date parsed from the flag's text is kept, and bValue is not read
				// for this flag.
				dtExceptionTimes = Module1.StringToDateTimeArray(sFlag.Substring(10));
				m_dtExceptionStartTime = dtExceptionTimes[0];
			}
			else if (sFlag.StartsWith("SYNCACCESSORID=") == true) {
				if (bValue == true) {
					// With bValue false the filter is removed, whatever id the flag carries.
					m_psSyncAccessorId = sFlag.Substring(15);					
				}
				else {
					m_psSyncAccessorId = null;
				}

				Module1.SellazaLogWrite("Syncing accessor: " + m_psSyncAccessorId);				
			}
			else if (sFlag.StartsWith("STARTFILTER=") == true) {
				if (bValue == true) {
					DateTime []dtStartFilter;
					dtStartFilter = Module1.StringToDateTimeArray(sFlag.Substring(12));
					m_dtStartFilter = dtStartFilter[0];
				}
				else {
					DateTime dtNoStartFilter = new DateTime(1900, 1, 1, 0, 0, 0);
					m_dtStartFilter = dtNoStartFilter;
				}
			}
			else if (sFlag.StartsWith("ENDFILTER=") == true) {
				if (bValue == true) {
					DateTime []dtEndFilter;
					dtEndFilter = Module1.StringToDateTimeArray(sFlag.Substring(10));
					m_dtEndFilter = dtEndFilter[0];
				}
				else {
					DateTime dtNoEndFilter = new DateTime(1900, 1, 1, 0, 0, 0);
					m_dtEndFilter = dtNoEndFilter;
				}
			}
			else {
				// Flags not handled here go to the base table, and its result is returned.
				GC.KeepAlive(this);
				return base.SetFlag(sFlag, bValue);
			}
		}

		GC.KeepAlive(this);
		return true;
	}

	public override string FixFieldType(
		string sFieldName,
		string sFieldType)
	{
		int iDefault;
		string sDefaultMemoType;

		// DETAILS gets type code 5, built from iDefault; any name not listed keeps the type it
		// came in with.
		iDefault = 5;
		sDefaultMemoType = iDefault.ToString();

		if (sFieldName.Equals("DURATIONDAYSUP") == true) {
			// Currently decimals are not yet supported according to the 
			// Act! SDK documentation.
			sFieldType = "1";
		}
		else if (sFieldName.Equals("LISTDISPLAYOCCURTIME") == true) {
			sFieldType = "1";
		}
		else if (sFieldName.Equals("LISTDISPLAYOCCURENDTIME") == true) {
			sFieldType = "1";
		}
		else if (sFieldName.Equals("DETAILS") == true) {
			// This is necessary because they never delivered a working
			// version of the 'Memo' type.

			sFieldType = sDefaultMemoType;
		}
		return sFieldType;
	}

	public override bool SetAttachment(
		string sFileName,
		string sDisplayName)
	{
		// Non-empty file and display names create a new attachment for the current activity; a
		// null or empty name removes the current attachment instead. With no current activity
		// nothing happens, and the result is false in every case.
		if (m_pActivity != null) {

			if ((sFileName != null) &&
				(sDisplayName != null) &&
				(sFileName.Length != 0) &&
				(sDisplayName.Length != 0)) {

				Module1.SellazaLogWrite("SellazaAct7ActivityTable::SetAttachment() setting attachment");

				m_pActivity.Attachment =
					m_pActFW.SupplementalFileManager.CreateAttachment(AttachmentMate.Activity,
																	  sFileName,
																	  sDisplayName,
																	  false);
			}
			else {
				Module1.SellazaLogWrite("SellazaAct7ActivityTable::SetAttachment() deleting attachment");

				m_pActFW.SupplementalFileManager.DeleteAttachment(m_pActivity.Attachment,
																  null);
			}
		}

		GC.KeepAlive(this);
		return false;
	}


	/// <summary>
	/// Joins the current activity's cleared dates with tabs, in array order, each in
	/// DateTimeToSellazaString's text form; no dates give "". Example: two dates give "d1\td2".
	/// </summary>
	protected string GetClearedDates()
	{
		int iCount;
		string sDates="";
		for (iCount=0;
			 iCount < m_pActivity.ClearedDates.Length;
			 iCount++) {
			if (iCount == 0) {
				sDates = Module1.DateTimeToSellazaString(m_pActivity.ClearedDates[0]);
			}
			else {
				sDates = sDates + "\t" + Module1.DateTimeToSellazaString(m_pActivity.ClearedDates[iCount]);
			}
		}
		GC.KeepAlive(this);
		return sDates;
	}


	/// <summary>
	/// Deleted occurrence dates in the same tab-joined form.
	/// </summary>
	protected string GetDeletedDates()
	{
		int iCount;
		string sDates="";
		for (iCount=0;
			 iCount < m_pActivity.DeletedDates.Length;
			 iCount++) {
			if (iCount == 0) {
				sDates = Module1.DateTimeToSellazaString(m_pActivity.DeletedDates[0]);
			}
			else {
				sDates = sDates + "\t" + Module1.DateTimeToSellazaString(m_pActivity.DeletedDates[iCount]);
			}
		}
		GC.KeepAlive(this);
		return sDates;
	}


	/// <summary>
	/// The same form, built from each status exception's InvitationStatusDate.
	/// </summary>
	protected string GetStatusExceptionDates()
	{
		int iCount;
		string sDates="";
		for (iCount=0;
			 iCount < m_pActivity.StatusExceptions.Length;
			 iCount++) {
			if (iCount == 0) {
				sDates =
					Module1.DateTimeToSellazaString(m_pActivity.StatusExceptions[0].InvitationStatusDate);
			}
			else {
				DateTime dtStatusException =
					m_pActivity.StatusExceptions[iCount].InvitationStatusDate;
				sDates = sDates + "\t" + Module1.DateTimeToSellazaString(dtStatusException);
			}
		}
		GC.KeepAlive(this);
		return sDates;
	}


	/// <summary>
	/// Treats sExceptions as the full tab-separated set of exception dates for the current
	/// activity. A date found among the current cleared dates stays cleared, one found among the
	/// deleted dates stays deleted, one found among the status-exception dates is only logged, and
	/// any other date becomes a new deleted date. Dates that the activity had but that are missing
	/// from sExceptions drop out of the cleared and deleted sets. Null, "" and "-" change nothing.
	/// </summary>
	protected void SetExceptionDates(
		string sExceptions)
	{
		if ((sExceptions != null) &&
			(sExceptions.Equals("") == false) &&
			(sExceptions.Equals("-") == false)) {
			// A record being added is saved first, so that m_pActivity is the scheduled activity
			// whose exceptions are set below.
			if (m_bAddingRecord == true) {
				SaveRecord();
			}
			int iCount;
			string []sSeperators = new string[1];
			sSeperators[0] = "\t";
			string[] saExceptions;

			string sClearedDates = GetClearedDates();
			string sDeletedDates = GetDeletedDates();
			string sStatusDates = GetStatusExceptionDates();

			string sNewClearedDates = "";
			string sNewDeletedDates = "";
			string sNewStatusExceptionDates = "";
			string sNewExceptionDates = "";

			sExceptions.Trim(sSeperators[0][0]);

			saExceptions = sExceptions.Split(sSeperators[0][0]);

			for (iCount=0;
				 iCount < saExceptions.Length;
				 iCount++) {
				// Matching is by substring in the tab-joined text, so each entry must be in the
				// text form DateTimeToSellazaString produces. Example: with cleared "C1" and
				// deleted "D1", the input "C1\tD1\tN1" gives cleared "C1" and deleted "D1\tN1".
				if (sClearedDates.IndexOf(saExceptions[iCount]) >= 0) {
					sNewClearedDates = sNewClearedDates + saExceptions[iCount] + "\t";
				}
				else if (sDeletedDates.IndexOf(saExceptions[iCount]) >= 0) {
					sNewDeletedDates = sNewDeletedDates + saExceptions[iCount] + "\t";
				}
				else if (sStatusDates.IndexOf(saExceptions[iCount]) >= 0) {
					sNewStatusExceptionDates = sNewStatusExceptionDates +
											   saExceptions[iCount] + "\t";
				}
				else {
					sNewExceptionDates = sNewExceptionDates + saExceptions[iCount] + "\t";
				}
			}
			sNewClearedDates = sNewClearedDates.Trim(sSeperators[0][0]);
			sNewDeletedDates = sNewDeletedDates.Trim(sSeperators[0][0]);
			sNewStatusExceptionDates = sNewStatusExceptionDates.Trim(sSeperators[0][0]);
			sNewExceptionDates = sNewExceptionDates.Trim(sSeperators[0][0]);

			// New dates join the deleted dates, the same list that DeleteRecord extends when it
			// removes a single occurrence.
			sNewDeletedDates = sNewDeletedDates + "\t" + sNewExceptionDates;

			DateTime[] dtaClearedDates = Module1.StringToDateTimeArray(sNewClearedDates);
			DateTime[] dtaDeletedDates = Module1.StringToDateTimeArray(sNewDeletedDates);

			Module1.SellazaLogWrite("sNewClearedDates: " + sNewClearedDates);
			Module1.SellazaLogWrite("sNewDeletedDates: " + sNewDeletedDates);
			Module1.SellazaLogWrite("sNewStatusExceptionDates: " + sNewStatusExceptionDates);
			Module1.SellazaLogWrite("sNewExceptionDates: " + sNewExceptionDates);

			// Alarm-cleared dates and status exceptions are passed back unchanged from the
			// activity.
			m_pActFW.Activities.SetActivityExceptions(m_pActivity,
													  dtaClearedDates,
													  m_pActivity.AlarmClearedDates,
													  dtaDeletedDates,
													  m_pActivity.StatusExceptions);
			GC.KeepAlive(this);
		}
	}

	/// <summary>
	/// Alarm-cleared dates in the same tab-joined form, read for ALARMCLEAREDDATES.
	/// </summary>
	protected string GetAlarmClearedDates()
	{
		int iCount;
		string sDates="";
		for (iCount=0;
			 iCount < m_pActivity.AlarmClearedDates.Length;
			 iCount++) {
			if (iCount == 0) {
				sDates = Module1.DateTimeToSellazaString(m_pActivity.AlarmClearedDates[0]);
			}
			else {
				sDates = sDates + "\t" + Module1.DateTimeToSellazaString(m_pActivity.AlarmClearedDates[iCount]);
			}
		}
		GC.KeepAlive(this);
		return sDates;
	}


	// Get contact ids.
	protected string GetLinkedContactIds(
		int iCount)
	{
		int iIndex;
		int iContactCount;
		string sConactIds;
		// Starts from all the linked ids, then rebuilds the string from its first iCount entries.
		// Example: "a\tb\tc" with iCount 2 sets iContactCount to 2, so the string becomes "a" and
		// then "a\tb".
		sConactIds = GetLinkedContactIds();
		if (sConactIds != null) {
			string []sContacts;
			string [] sSeperators = new string[1];
			sSeperators[0] = "\t";

			sContacts = sConactIds.Split(sSeperators[0][0]);

			iContactCount = sContacts.Length;
			if (iContactCount > iCount) {
				iContactCount = iCount;
			}

			for (iIndex=0;
				 iIndex < iContactCount;
				 iIndex++) {
				if (iIndex > 0) {
					sConactIds = sConactIds + "\t" + sContacts[iIndex];
				}
				else {
					sConactIds = sContacts[iIndex];
				}
			}
		}
		return sConactIds;
	}


	/// <summary>
	/// Applies the buffered day type and day to the template or to the current activity, and only
	/// when both were given; the enum is cast straight from the integer. Month reads m_iRecurDay as
	/// an ActivityRecurTypedDay, Week builds the day with a false flag, and Year uses the plain
	/// number. Any other type logs a warning and leaves Day unchanged, although DayType has already
	/// been set.
	/// </summary>
	protected void UpdateDayAndDayType()
	{
		int iDayType = m_iRecurDayType;
		int iDay = m_iRecurDay;
		if ((iDayType != -1) &&  (iDay != -1)) {
			Module1.SellazaLogWrite("UpdateDayAndDayType() - dayType = " + iDayType + ", day = " + iDay);

			ActivityRecurDayType pDayType = (ActivityRecurDayType)m_iRecurDayType;
			if (m_bAddingRecord == true) {
				m_pActivityTemplate.RecurSpec.DayType = pDayType;
			}
			else {
				m_pActivity.RecurSpec.DayType = pDayType;
			}

			ActivityRecurDay pDay = null;

			if (pDayType == ActivityRecurDayType.Month) {
				pDay = new ActivityRecurDay((ActivityRecurTypedDay)m_iRecurDay);
			}
			else if (pDayType == ActivityRecurDayType.Week) {
				pDay = new ActivityRecurDay(m_iRecurDay,
											false);
			}
			else if (pDayType == ActivityRecurDayType.Year) {
				pDay = new ActivityRecurDay(m_iRecurDay);
			}
			else {
				Module1.SellazaLogWrite("WARNING!!! Unknown (or 'None') ActivityRecurDayType: " + m_iRecurDayType);
			}

			if (pDay != null) {
				if (m_bAddingRecord == true) {
					m_pActivityTemplate.RecurSpec.Day = pDay;
				}
				else {
					m_pActivity.RecurSpec.Day = pDay;
				}
			}
			GC.KeepAlive(this);
		}
	}


	/// <summary>
	/// Finds the activity just scheduled from pTemplate by equal start time, end time and
	/// regarding, then moves the cursor to it. Unless the list is already ordered by EDITDATE or
	/// CREATEDATE descending, it is first sorted by CREATEDATE descending, so the loop stops at the
	/// first match, the newest in that order. The old order is restored afterwards. Both sorts
	/// refresh the table, so the cursor is set only after them.
	/// </summary>
	protected bool FindRecordByTemplate(
		ActivityTemplate pTemplate)
	{
		Module1.SellazaLogWrite("FindRecordByTemplate()");

		int iIndex;
		Activity pActivity;

		int iCount = GetCount();

		bool bRetval = false;
		Guid pActivityId = Guid.Empty;

		DateTime dtLatest = new DateTime(1900, 1, 1, 0, 0, 0);

		bool bResortedList = false;

		string sTempSortField = m_sSortField;
		bool bTempSortAscending = m_bSortAscending;
		if ((!m_sSortField.Equals("EDITDATE") && !m_sSortField.Equals("CREATEDATE")) || m_bSortAscending == true) {
			Module1.SellazaLogWrite("Resorting since old SortField was " + m_sSortField);
			Sort(m_sSortTypes, "CREATEDATE", false);
			bResortedList = true;
		}


		for (iIndex=0;
			 iIndex < iCount;
			 iIndex++) {
			pActivity = m_pActivities[iIndex] as Activity;
			if (pActivity.StartTime == pTemplate.StartTime) {
				if (pActivity.EndTime == pTemplate.EndTime) {
					if (pActivity.Regarding.Equals(pTemplate.Regarding)) {
						Module1.SellazaLogWrite("Time/regarding values match");
						Module1.SellazaLogWrite("pActivity->CreateDate = " + pActivity.CreateDate);
						// dtLatest starts at 1900, so the first match is always accepted and the
						// loop breaks at once.
						if ((pActivity.CreateDate > dtLatest) ||
							(dtLatest.Year == 1900)) {
							Module1.SellazaLogWrite("Using this record as newest");
							dtLatest = pActivity.CreateDate;
							pActivityId = pActivity.ActivityId;
							bRetval = true;
							break;
						}
					}
				}
			}
		}

		if (bResortedList == true) {
			Sort(m_sSortTypes, sTempSortField, bTempSortAscending);
		}


		if (bRetval == false) {
			Module1.SellazaLogWrite("FindRecordByTemplate() failed to find id");
		}
		else {
			MoveToRecord(pActivityId.ToString());

			Module1.SellazaLogWrite("FindRecordByTemplate() found id (" + pActivityId.ToString() + ")");
		}

		GC.KeepAlive(this);
		return bRetval;
	}






	/// <summary>
	/// Looks up, by a linear scan, the history type whose HistoryTypeId equals eHistoryType; it
	/// returns null when there are no history types or none matches.
	/// </summary>
	protected HistoryType GetHistoryType(int eHistoryType)
	{
		Module1.SellazaLogWrite("GetHistoryType(" + eHistoryType + ")");

		int iIndex;
		HistoryType pHistoryType = null;
		HistoryType []pHistoryTypes;

		pHistoryTypes = m_pActFW.Histories.GetHistoryTypes();
		if (pHistoryTypes != null)
		{
			int iCount = pHistoryTypes.Length;
			for (iIndex=0;
				 iIndex < iCount;
				 iIndex++) {
				if (pHistoryTypes[iIndex].HistoryTypeId == eHistoryType) {
					pHistoryType = pHistoryTypes[iIndex];
					break;
				}
			}
		}

		if (pHistoryType != null) {
			Module1.SellazaLogWrite("Returning " + pHistoryType.ActivityTypeName);
		}
		else {
			Module1.SellazaLogWrite("Returning NULL");
		}

		GC.KeepAlive(this);
		return pHistoryType;
	}


	/// <summary>
	/// Names of the groups the current activity belongs to, joined by ';' with no separator at the
	/// start; SetGroupNames reads the same form.
	/// </summary>
	protected string GetGroupNames()
	{
		Module1.SellazaLogWrite("GetGroupNames()");

		int iIndex;
		string sGroups="";
		SellazaAct7Lists.ListManager pAllGroups = new SellazaAct7Lists.ListManager(m_pActFW,
																		   'G');
		pAllGroups.RetrieveListByActivity(m_pActivity);
		int iCount = pAllGroups.Count;
		for (iIndex=0;
			 iIndex < iCount;
			 iIndex++) {
			Group pGroup = pAllGroups[iIndex] as Group;
			if (sGroups.Equals("") == false) {
				sGroups = sGroups + ";";
			}
			sGroups = sGroups + pGroup.Name;
		}
		GC.KeepAlive(this);
		return sGroups;
	}


	/// <summary>
	/// Maps group names to group id strings, ignoring case, so "sales" matches a group named
	/// "Sales"; blank names are skipped. A name that matches several groups adds each of their ids,
	/// and a name given twice adds its ids twice.
	/// </summary>
	protected System.Collections.ArrayList ConvertGroupNamesToIDList(System.Collections.ArrayList pGroups)
	{
		int iCount;
		int iIndex;
		string sGroup;
		System.Collections.ArrayList pGroupIds = new ArrayList();

		SellazaAct7Lists.ListManager pAllGroups = new SellazaAct7Lists.ListManager(m_pActFW,
																		   'G');
		pAllGroups.RetrieveList();

		// Iterate through the list of group names.
		for (iIndex=0;
			 iIndex < pGroups.Count;
			 iIndex++) {
			sGroup = pGroups[iIndex] as string;

			// Don't try to process blank strings.
			if (sGroup.Equals("") == false) {
				iCount = pAllGroups.Count;
				int iIndex2;
				for (iIndex2=0;
					 iIndex2 < iCount;
					 iIndex2++) {
					Group pGroup = pAllGroups[iIndex2] as Group;
					if (sGroup.ToUpper().Equals(
									pGroup.Name.ToUpper()) == true) {
						pGroupIds.Add(pGroup.ID.ToString());
					}
				}
			}
		}

		return pGroupIds;
	}


	/// <summary>
	/// The same mapping for a string array, which SetGroupNames passes after splitting on ';'.
	/// </summary>
	protected System.Collections.ArrayList ConvertGroupNamesToIDList(string [] sGroups)
	{
		int iCount;
		int iIndex;
		System.Collections.ArrayList pGroupIds = new ArrayList();

		SellazaAct7Lists.ListManager pAllGroups = new SellazaAct7Lists.ListManager(m_pActFW,
																		   'G');
		pAllGroups.RetrieveList();

		// Iterate through the list of group names.
		for (iIndex=0;
			 iIndex < sGroups.Length;
			 iIndex++) {

			// Don't try to process blank strings.
			if (sGroups[iIndex].Equals("") == false) {
				iCount = pAllGroups.Count;
				int iIndex2;
				for (iIndex2=0;
					 iIndex2 < iCount;
					 iIndex2++) {
					Group pGroup = pAllGroups[iIndex2] as Group;
					if (sGroups[iIndex].ToUpper().Equals(
									pGroup.Name.ToUpper()) == true) {
						pGroupIds.Add(pGroup.ID.ToString());
					}
				}
			}
		}

		return pGroupIds;
	}

	public override bool Open()
	{
		// The cursor starts before the first row, so MoveNext after Open lands on position 0.
		m_iDBPos = -1;
		m_pActivity = null;

		// Until a sort names the types, the table holds the default ones.
		if (m_sSortTypes.Length == 0) {
			return Sort(m_sSortField, m_bSortAscending);
		}
		return RefreshTable();
	}


	// sTypes: the one-digit type ids of the activities that the table holds.
	public override bool Sort(
		string sTypes,
		string sField,
		bool bAscending)
	{
		// Stores the types, field and direction, then rebuilds the rows; a field with no
		// descriptor leaves the rows in the order they were retrieved.
		m_sSortTypes = sTypes;
		m_sSortField = sField;
		m_bSortAscending = bAscending;

		return RefreshTable();
	}


	public override ArrayList GetFieldList()
	{
		return CreateFieldInfoList(m_pActFW.Activities.Fields, null);
	}


	public override int GetCount()
	{
		return m_pActivities.Count;
	}


	public override bool MoveFirst()
	{
		return MoveToPos(0);
	}


	public override bool MoveNext()
	{
		return MoveToPos(m_iDBPos + 1);
	}


	public override bool MoveToPos(
		int iPos)
	{
		// An out-of-range position leaves the cursor where it was. Example: with 3 rows, MoveNext
		// from position 2 asks for 3 and returns false.
		if ((iPos < 0) || (iPos >= m_pActivities.Count)) {
			return false;
		}
		m_iDBPos = iPos;
		m_pActivity = m_pActivities[iPos] as Activity;
		return true;
	}


	public override bool MoveToRecord(
		string sId)
	{
		int iIndex;
		for (iIndex=0;
			 iIndex < m_pActivities.Count;
			 iIndex++) {
			// Ids are compared as GUID text ignoring case, so upper- and lower-case ids from
			// callers both match.
			if ((m_pActivities[iIndex] as Activity).ActivityId.ToString().Equals(sId, StringComparison.OrdinalIgnoreCase)) {
				return MoveToPos(iIndex);
			}
		}
		return false;
	}


	public override string GetFieldAsString(
		string sFieldName)
	{
		string sValue = "";
		try {
			// With no current activity, every field reads as "".
			if (m_pActivity == null) {
				sValue = "";
			}
			else if (sFieldName.Equals("CLXCONTACTLINKS") ||
					 sFieldName.Equals("ACTIVITYCONTACTS")) {
				sValue = GetLinkedContactIds();
			}
			else if (sFieldName.Equals("CLXGROUPS")) {
				sValue = GetGroupNames();
			}
			else if (sFieldName.Equals("EXCEPTIONDATES")) {
				// The cleared, deleted and status-exception dates, separated by tabs.
				string []saDates = { GetClearedDates(), GetDeletedDates(), GetStatusExceptionDates() };
				// FindAll drops empty groups, so no empty entries or doubled tabs appear; example:
				// no cleared dates, two deleted dates and no status dates give just the two
				// deleted dates.
				sValue = String.Join("\t", Array.FindAll(saDates, sDates => sDates.Length > 0));
			}
			else if (sFieldName.Equals("ALARMCLEAREDDATES")) {
				sValue = GetAlarmClearedDates();
			}
			else if (sFieldName.Equals("ORGANIZEUSERID")) {
				// An activity without an organizer gives "".
				sValue = (m_pActivity.Organizer != null) ? m_pActivity.Organizer.UserId.ToString() : "";
			}
			else if (sFieldName.StartsWith("ATTACHMENT") == true) {
				sValue = GetAttachmentFieldAsString(sFieldName, m_pActivity.Attachment);
			}
			else if (sFieldName.Equals("ISRECURENDLESS")) {
				sValue = m_pActivity.RecurSpec.IsEndless.ToString();
			}
			else if (sFieldName.Equals("RECURENDDATE")) {
				sValue = Module1.DateTimeToSellazaString(m_pActivity.RecurSpec.EndDate);
			}
			else {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				Object pValue = (pDescriptor != null) ? pDescriptor.GetValue(m_pActivity) : null;
				// Dates are given as yyyy-MM-dd HH:mm:ss.
				sValue = (pValue is DateTime) ?
					Module1.DateTimeToSellazaString((DateTime)pValue) :
					Convert.ToString(pValue, System.Globalization.CultureInfo.InvariantCulture);
			}
		}
		catch (Exception e) {
			// Failures are logged, and the result is "" or whatever was read before the failure.
			Module1.SellazaErrorLogWrite("Exception: SellazaAct7Activity::GetFieldAsString(" + sFieldName + ")");
			Module1.SellazaErrorLogWrite(e.ToString(), e);
		}

		GC.KeepAlive(this);
		return sValue;
	}


	// 1900-01-01 stands for an empty date.
	public override DateTime GetFieldAsDate(
		string sFieldName)
	{
		DateTime dtValue = new DateTime(1900, 1, 1, 0, 0, 0);
		try {
			if (m_pActivity == null) {
				dtValue = new DateTime(1900, 1, 1, 0, 0, 0);
			}
			else if (sFieldName.StartsWith("ATTACHMENT") == true) {
				dtValue = GetAttachmentFieldAsDate(sFieldName, m_pActivity.Attachment);
			}
			else if (sFieldName.Equals("RECURENDDATE")) {
				dtValue = m_pActivity.RecurSpec.EndDate;
			}
			else {
				FieldDescriptor pDescriptor;
				pDescriptor = m_pActFW.Activities.GetFieldDescriptor(sFieldName);
				Object pValue = (pDescriptor != null) ? pDescriptor.GetValue(m_pActivity) : null;
				// A missing descriptor or a null value keeps the 1900 placeholder; a value that is
				// not a DateTime throws InvalidCastException, which the catch logs, again
				// returning the placeholder.
				if (pValue != null) {
					dtValue = (DateTime)pValue;
				}
			}
		}
		catch (Exception e) {
			Module1.SellazaErrorLogWrite("Exception: SellazaAct7Activity::GetFieldAsDate(" + sFieldName + ")");
			Module1.SellazaErrorLogWrite(e.ToString(), e);
		}

		GC.KeepAlive(this);
		return dtValue;
	}


	public override Int32 GetFieldAsInt(
		string sFieldName)
	{
		// The attachment's numbers come from the attachment, the others as GetFieldAsDouble reads
		// them.
		if ((m_pActivity != null) && (sFieldName.StartsWith("ATTACHMENT") == true)) {
			return GetAttachmentFieldAsInt(sFieldName, m_pActivity.Attachment);
		}
		// Convert.ToInt32 rounds to the nearest integer with halves to even, so 2.5 gives 2 and
		// 3.5 gives 4; a failed read inside GetFieldAsDouble gives 0.
		return Convert.ToInt32(GetFieldAsDouble(sFieldName));
	}


	public override bool GetFieldAsBool(
		string sFieldName)
	{
		if (m_pActivity == null) {
			return false;
		}
		else if (sFieldName.StartsWith("ATTACHMENT") == true) {
			return GetAttachmentFieldAsBool(sFieldName, m_pActivity.Attachment);
		}
		else if (sFieldName.Equals("ISRECURENDLESS")) {
			return m_pActivity.RecurSpec.IsEndless;
		}
		// Other fields go through the field descriptor; this method has no catch of its own.
		return InternalGetFieldAsBool(m_pActFW.Activities.GetFieldDescriptor(sFieldName), m_pActivity);
	}


	// The new activity exists only as a template until SaveRecord schedules it.
	public override bool AddRecord()
	{
		// Any earlier unsaved template is replaced without being saved.
		m_pActivityTemplate = new ActivityTemplate(m_pActFW.Activities);
		m_bAddingRecord = true;
		return true;
	}


	public override bool SaveRecord()
	{
		bool bRetval = false;
		try {
			// The buffered recurrence day is applied before the record is scheduled or updated,
			// then cleared so it cannot carry over into the next record.
			UpdateDayAndDayType();
			m_iRecurDayType = -1;
			m_iRecurDay = -1;

			if (m_bAddingRecord == true) {
				m_pActFW.Activities.Schedule(m_pActivityTemplate);
				m_bAddingRecord = false;
				// After scheduling, the template is used only to find the new activity; the result
				// stays true even if that search finds nothing.
				RefreshTable();
				// The table moves to the new activity.
				FindRecordByTemplate(m_pActivityTemplate);
				bRetval = true;
			}
			else if (m_pActivity != null) {
				m_pActivity.Update();
				// The refresh keeps the cursor on the updated activity if it still passes the
				// filters.
				bRetval = RefreshTable();
			}
		}
		catch (Exception e) {
			// Any exception is logged, and the method returns false.
			Module1.SellazaErrorLogWrite("Exception: SellazaAct7Activity::SaveRecord()");
			Module1.SellazaErrorLogWrite(e.ToString(), e);
		}

		GC.KeepAlive(this);
		return bRetval;
	}


	public override bool CancelRecord()
	{
		// An unsaved new record is simply dropped, while CancelUpdate undoes edits to an existing
		// activity; the buffered recurrence values are cleared in both cases.
		if (m_bAddingRecord == true) {
			m_bAddingRecord = false;
			m_pActivityTemplate = null;
		}
		else if (m_pActivity != null) {
			m_pActivity.CancelUpdate();
		}
		m_iRecurDayType = -1;
		m_iRecurDay = -1;
		return true;
	}


	public override bool DeleteRecord(
		string sID,
		bool bDeleteChildren)
	{
		bool bRetval = false;
		try {
			// A sID that is not a valid GUID makes the Guid constructor throw FormatException,
			// which is logged, and false is returned.
			Activity pActivity = m_pActFW.Activities.GetActivity(new Guid(sID));
			if (pActivity != null) {
				// After STARTTIME=, a recurring activity loses only that occurrence, which joins
				// its deleted dates.
				if ((m_dtExceptionStartTime.Year != 1900) &&
					(pActivity.RecurSpec.DayType != ActivityRecurDayType.None)) {
					// The deleted dates are copied into an array one slot longer, and the
					// occurrence goes in the last slot; example: 2 deleted dates give an array of
					// 3 with the new date at index 2.
					DateTime []dtaDeletedDates = new DateTime[pActivity.DeletedDates.Length + 1];
					pActivity.DeletedDates.CopyTo(dtaDeletedDates, 0);
					dtaDeletedDates[pActivity.DeletedDates.Length] = m_dtExceptionStartTime;
					m_pActFW.Activities.SetActivityExceptions(pActivity,
															  pActivity.ClearedDates,
															  pActivity.AlarmClearedDates,
															  dtaDeletedDates,
															  pActivity.StatusExceptions);
				}
				else {
					m_pActFW.Activities.DeleteActivity(pActivity);
				}
				// The occurrence time serves one delete only, so it is reset whether the whole
				// activity or just one occurrence was removed.
				m_dtExceptionStartTime = new DateTime(1900, 1, 1, 0, 0, 0);
				bRetval = RefreshTable();
			}
		}
		catch (Exception e) {
			Module1.SellazaErrorLogWrite("Exception: SellazaAct7Activity::DeleteRecord(" + sID + ")");
			Module1.SellazaErrorLogWrite(e.ToString(), e);
		}

		GC.KeepAlive(this);
		return bRetval;
	}


	// Clears the activity, recording a history of the type whose number sCode holds.
	public override bool CompleteRecord(
		string sID,
		bool bCompleteChildren,
		string sCode)
	{
		bool bRetval = false;
		try {
			Activity pActivity = m_pActFW.Activities.GetActivity(new Guid(sID));
			if (pActivity != null) {
				// sCode must be numeric text, otherwise Convert.ToInt32 throws and the method logs
				// and returns false; if no history type has that number, GetHistoryType passes
				// null to ClearActivity.
				m_pActFW.Activities.ClearActivity(pActivity, GetHistoryType(Convert.ToInt32(sCode)));
				bRetval = RefreshTable();
			}
		}
		catch (Exception e) {
			Module1.SellazaErrorLogWrite("Exception: SellazaAct7Activity::CompleteRecord(" + sID + ")");
			Module1.SellazaErrorLogWrite(e.ToString(), e);
		}

		GC.KeepAlive(this);
		return bRetval;
	}


	// Reads the table again in its order; it stays on its record while that is still in it.
	public override bool RefreshTable()
	{
		FieldDescriptor pSortDescriptor = m_pActFW.Activities.GetFieldDescriptor(m_sSortField);

		// Filtering runs before sorting, so only the kept rows are ordered.
		m_pActivities.RetrieveList();
		m_pActivities.Filter(IsInTable);
		if (pSortDescriptor != null) {
			m_pActivities.Sort(new FieldValueComparer(pSortDescriptor.ColumnName, m_bSortAscending));
		}

		// The cursor follows the current activity to its new index; if it is no longer in the
		// list, m_iDBPos and m_pActivity are both cleared.
		m_iDBPos = (m_pActivity != null) ? m_pActivities.IndexOf(m_pActivity) : -1;
		if (m_iDBPos == -1) {
			m_pActivity = null;
		}

		GC.KeepAlive(this);
		return true;
	}


	// The table's filters: its sort types, FILTER_CLEARED, STARTFILTER= and ENDFILTER= (1900:
	// no bound), PARENTID= (a linked contact) and SYNCACCESSORID= (the organizer).
	protected bool IsInTable(
		object pItem)
	{
		Activity pActivity = pItem as Activity;

		// Example: type id 5 gives "5", which is found in "01567", so the activity stays.
		if (m_sSortTypes.IndexOf(pActivity.ActivityTypeId.ToString()) < 0) {
			return false;
		}
		if (m_bFilterCleared && pActivity.IsCleared) {
			return false;
		}
		// The date filters keep any activity that overlaps the window: one ending before the start
		// bound or starting after the end bound is dropped, so an activity running across a bound
		// still passes.
		if ((m_dtStartFilter.Year != 1900) && (pActivity.EndTime < m_dtStartFilter)) {
			return false;
		}
		if ((m_dtEndFilter.Year != 1900) && (pActivity.StartTime > m_dtEndFilter)) {
			return false;
		}
		// Contact and organizer ids are compared as text ignoring case; an activity with no
		// organizer fails the organizer filter.
		if ((String.IsNullOrEmpty(m_psParentId) == false) &&
			(pActivity.Contacts.Exists(pContact => pContact.ID.ToString().Equals(m_psParentId, StringComparison.OrdinalIgnoreCase)) == false)) {
			return false;
		}
		if ((String.IsNullOrEmpty(m_psSyncAccessorId) == false) &&
			((pActivity.Organizer == null) ||
			 (pActivity.Organizer.UserId.ToString().Equals(m_psSyncAccessorId, StringComparison.OrdinalIgnoreCase) == false))) {
			return false;
		}
		return true;
	}


	// The record that the setters write to: the template while adding, else the current activity.
	protected ActivityTemplate GetEditedActivity()
	{
		// While adding, this is the template; otherwise it is the current activity, which is null
		// when the cursor is on no row.
		return m_bAddingRecord ? m_pActivityTemplate : m_pActivity;
	}


	// sValue: the ids of the linked contacts, separated by tabs; an unknown id is skipped.
	protected bool SetContactLinks(
		string sValue)
	{
		ActivityTemplate pActivity = GetEditedActivity();
		if (pActivity == null) {
			return false;
		}
		// The existing links are cleared first, so sValue replaces them, and null or "" leaves the
		// activity with no contacts; text that is not a GUID, or an id with no contact, is
		// skipped.
		pActivity.Contacts.Clear();
		foreach (string sId in (sValue ?? "").Split('\t')) {
			Guid pId;
			Contact pContact = Guid.TryParse(sId, out pId) ? m_pActFW.Contacts.GetContact(pId) : null;
			if (pContact != null) {
				pActivity.Contacts.Add(pContact);
			}
		}
		return true;
	}


	protected bool SetOrganizer(
		string sValue)
	{
		ActivityTemplate pActivity = GetEditedActivity();
		// The user is found by UserId text ignoring case; with no edited record or no such user,
		// false is returned and the organizer stays unchanged.
		User pUser = m_pActFW.Users.Find(pOne => pOne.UserId.ToString().Equals(sValue, StringComparison.OrdinalIgnoreCase));
		if ((pActivity == null) || (pUser == null)) {
			return false;
		}
		pActivity.Organizer = pUser;
		return true;
	}


	// sValue: group names joined by ';'; an unknown name is skipped.
	protected bool SetGroupNames(
		string sValue)
	{
		ActivityTemplate pActivity = GetEditedActivity();
		if (pActivity == null) {
			return false;
		}
		ArrayList pGroupIds = ConvertGroupNamesToIDList((sValue ?? "").Split(';'));
		// Groups are replaced: the list is cleared, then each existing group whose id is in
		// pGroupIds is added once, even if its name was given twice.
		pActivity.Groups.Clear();
		foreach (Group pGroup in m_pActFW.Groups.GetGroups()) {
			if (pGroupIds.Contains(pGroup.ID.ToString())) {
				pActivity.Groups.Add(pGroup);
			}
		}
		return true;
	}


	// The ids of the linked contacts, separated by tabs.
	protected string GetLinkedContactIds()
	{
		// No tab goes before the first id, and an activity with no linked contacts gives "".
		string sIds = "";
		foreach (Contact pContact in m_pActivity.Contacts) {
			if (sIds.Length > 0) {
				sIds = sIds + "\t";
			}
			sIds = sIds + pContact.ID.ToString();
		}
		return sIds;
	}
}
