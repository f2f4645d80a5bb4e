/*
 * The activity table is tested against an in-memory framework. The constructor builds a fresh
 * framework and opens a table over it. Add inserts, fills and saves one hour-long activity and
 * returns its id, and List walks the table from MoveFirst through MoveNext collecting REGARDING
 * values. The table stays on the record just saved, so tests change that record with further
 * SetField and SaveRecord calls. Before listing after a SetFlag, the tests call RefreshTable. The
 * first argument of the three-argument Sort is a string of activity type digits that limits which
 * types are listed.
 */
using System;
using System.IO;
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.Security;
using Xunit;

public class ActivityTableTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty framework and
    /// its own table.
    /// </summary>
    readonly ActFramework m_pActFW = new ActFramework();
    readonly SellazaAct7ActivityTable m_pTable;
    /// <summary>
    /// Base time: Add places an activity iDay days later, lasting one hour from that start.
    /// </summary>
    readonly DateTime m_dtDay = new DateTime(2026, 3, 2, 9, 0, 0);

    public ActivityTableTests()
    {
        m_pTable = new SellazaAct7ActivityTable(m_pActFW);
        m_pTable.Open();
    }

    string Add(string sRegarding, int iDay, int iType = 0)
    {
        Assert.True(m_pTable.AddRecord());
        m_pTable.SetField("REGARDING", sRegarding);
        m_pTable.SetField("STARTTIME", m_dtDay.AddDays(iDay));
        m_pTable.SetField("ENDTIME", m_dtDay.AddDays(iDay).AddHours(1));
        m_pTable.SetField("ACTIVITYTYPEID", iType);
        Assert.True(m_pTable.SaveRecord());
        // Read after SaveRecord, so the id belongs to the record just saved, which is still the
        // current one.
        return m_pTable.GetFieldAsString("ACTIVITYID");
    }

    string List()
    {
        string sList = "";
        // On an empty table MoveFirst is false and the result is an empty string.
        for (bool b = m_pTable.MoveFirst(); b; b = m_pTable.MoveNext())
        {
            sList += m_pTable.GetFieldAsString("REGARDING") + ";";
        }
        return sList;
    }

    Contact NewContact()
    {
        Contact pContact = m_pActFW.Contacts.CreateContact();
        // Update stores the contact so its ID can be linked from an activity.
        pContact.Update();
        return pContact;
    }

    [Fact]
    public void OpenSortAndFilter()
    {
        Contact pAnn = NewContact();
        User pOther = new User();
        m_pActFW.Users.Add(pOther);
        // Added in the order b, hidden type, d, a, c. They fall on days 2, 0, 4, 1 and 3, with
        // types 1, 3, 5, 0 and 6. d is then linked to Ann and organised by the other user, and c
        // is marked cleared.
        Add("b", 2, 1);
        Add("hidden type", 0, 3);
        Add("d", 4, 5);
        m_pTable.SetField("CLXCONTACTLINKS", pAnn.ID.ToString());
        m_pTable.SetField("ORGANIZEUSERID", pOther.UserId.ToString());
        m_pTable.SaveRecord();
        Add("a", 1, 0);
        Add("c", 3, 6);
        m_pTable.SetField("ISCLEARED", true);
        m_pTable.SaveRecord();

        // The default order is the reverse of insertion without the type 3 record: c, a, d, hidden
        // type, b becomes c;a;d;b.
        Assert.Equal("c;a;d;b;", List());
        m_pTable.Sort("STARTTIME", true);
        Assert.Equal("a;b;c;d;", List());
        // Only types 1 and 5 remain, b on day 2 and d on day 4, and a descending start time puts d
        // first.
        m_pTable.Sort("15", "STARTTIME", false);
        Assert.Equal("d;b;", List());
        // From here on types 0, 1, 5 and 6 are listed, which still leaves out the type 3 record.
        m_pTable.Sort("01567", "REGARDING", true);

        m_pTable.SetFlag("FILTER_CLEARED", true);
        m_pTable.RefreshTable();
        // The cleared c is dropped.
        Assert.Equal("a;b;d;", List());
        m_pTable.SetFlag("FILTER_CLEARED", false);

        // an activity that ends on the start bound or starts on the end bound is kept
        m_pTable.SetFlag("STARTFILTER=" + Module1.DateTimeToSellazaString(m_dtDay.AddDays(2).AddHours(1)), true);
        // The start bound is day 2 at 10:00 and the end bound is day 3 at 9:00. b ends exactly on
        // the start bound and c starts exactly on the end bound, so both stay. a ends earlier and
        // d starts later, so both are dropped.
        m_pTable.SetFlag("ENDFILTER=" + Module1.DateTimeToSellazaString(m_dtDay.AddDays(3)), true);
        m_pTable.RefreshTable();
        Assert.Equal("b;c;", List());
        // An empty value with false turns each date bound off again.
        m_pTable.SetFlag("STARTFILTER=", false);
        m_pTable.SetFlag("ENDFILTER=", false);

        m_pTable.SetFlag("PARENTID=" + pAnn.ID, true);
        m_pTable.RefreshTable();
        // Only d was linked to Ann.
        Assert.Equal("d;", List());
        m_pTable.SetFlag("PARENTID=", true);

        m_pTable.SetFlag("SYNCACCESSORID=" + m_pActFW.CurrentUser.UserId, true);
        m_pTable.RefreshTable();
        // Limiting to the current user's access drops d, whose organiser is the other user.
        Assert.Equal("a;b;c;", List());
        m_pTable.SetFlag("SYNCACCESSORID=", false);
        m_pTable.RefreshTable();
        // Five activities exist, but the type 3 record is still outside the type set chosen above,
        // so four are counted.
        Assert.Equal(4, m_pTable.GetCount());
    }

    [Fact]
    public void AddSaveEditCancelDelete()
    {
        // Sorting by REGARDING makes List alphabetical, so the two identical records sit next to
        // each other.
        m_pTable.Sort("REGARDING", true);
        Add("m", 1);
        Add("z", 1);
        // alike in time and regarding: the table moves to the newest, and keeps its order
        string sFirstId = Add("same", 5);
        string sSecondId = Add("same", 5);
        Assert.NotEqual(sFirstId, sSecondId);
        // The framework keeps activities in insertion order, so index 3 is the fourth one added,
        // the second "same".
        Assert.Equal(sSecondId, m_pActFW.Activities.GetActivities()[3].ActivityId.ToString());
        Assert.Equal("m;same;same;z;", List());

        m_pTable.AddRecord();
        m_pTable.SetField("REGARDING", "dropped");
        // Cancelling a new record stores nothing, so the framework still holds the four saved
        // activities.
        m_pTable.CancelRecord();
        Assert.Equal(4, m_pActFW.Activities.GetActivities().Length);

        Assert.True(m_pTable.MoveToRecord(sFirstId));
        m_pTable.SetField("LOCATION", "Room 1");
        // Cancelling drops the unsaved LOCATION. The record stays current, so the next SetField
        // and SaveRecord still rename it.
        m_pTable.CancelRecord();
        m_pTable.SetField("REGARDING", "renamed");
        m_pTable.SaveRecord();
        Assert.True(m_pTable.MoveToRecord(sFirstId));
        Assert.Equal("", m_pTable.GetFieldAsString("LOCATION"));
        Assert.Equal("renamed", m_pTable.GetFieldAsString("REGARDING"));

        Assert.True(m_pTable.DeleteRecord(sFirstId, false));
        Assert.False(m_pTable.MoveToRecord(sFirstId));
        // A second delete of the same id finds nothing and reports false.
        Assert.False(m_pTable.DeleteRecord(sFirstId, false));

        // one occurrence of a recurring activity
        m_pTable.MoveToRecord(sSecondId);
        // Makes the activity weekly, so the delete below can target a single occurrence.
        m_pTable.SetField("RECURDAYTYPE", (int)ActivityRecurDayType.Week);
        m_pTable.SetField("RECURDAY", 2);
        m_pTable.SaveRecord();
        // This flag names the occurrence to delete: the activity survives and records that start
        // in EXCEPTIONDATES.
        m_pTable.SetFlag("STARTTIME=2026-03-16 09:00:00", true);
        Assert.True(m_pTable.DeleteRecord(sSecondId, false));
        Assert.True(m_pTable.MoveToRecord(sSecondId));
        Assert.Equal("2026-03-16 09:00:00", m_pTable.GetFieldAsString("EXCEPTIONDATES"));
        // Deleting again removes the whole activity, leaving only m and z.
        Assert.True(m_pTable.DeleteRecord(sSecondId, false));
        Assert.Equal(2, m_pTable.GetCount());
    }

    [Fact]
    public void FieldsOfEachType()
    {
        Add("Plan", 1);
        m_pTable.SetField("LOCATION", "Room 4");
        // PRIORITY is given as text and read back below as the number 3.
        m_pTable.SetField("PRIORITY", "3");
        // The cast to ValueType selects the boxed-value overload of SetField for a double.
        m_pTable.SetField("DURATIONDAYSUP", (ValueType)1.5);
        Assert.True(m_pTable.SetField("ISRECURENDLESS", true));
        Assert.True(m_pTable.SetField("RECURENDDATE", new DateTime(2027, 1, 31)));
        Assert.True(m_pTable.SetField("STARTTIME", new DateTime(2026, 3, 3, 14, 30, 0)));
        m_pTable.SaveRecord();

        Assert.Equal("Room 4", m_pTable.GetFieldAsString("LOCATION"));
        Assert.Equal(3, m_pTable.GetFieldAsInt("PRIORITY"));
        Assert.Equal(1.5, m_pTable.GetFieldAsDouble("DURATIONDAYSUP"));
        Assert.True(m_pTable.GetFieldAsBool("ISRECURENDLESS"));
        Assert.Equal("True", m_pTable.GetFieldAsString("ISRECURENDLESS"));
        Assert.Equal(new DateTime(2027, 1, 31), m_pTable.GetFieldAsDate("RECURENDDATE"));
        // Dates read as strings come out as year-month-day and 24-hour time with seconds.
        Assert.Equal("2026-03-03 14:30:00", m_pTable.GetFieldAsString("STARTTIME"));
        // A bool field that was never set reads as false.
        Assert.False(m_pTable.GetFieldAsBool("ISCLEARED"));

        // FixFieldType returns the field's own type code whatever code is passed, so 10 becomes 5
        // and 3 becomes 1. These are the same codes GetFieldList reports.
        Assert.Equal("5", m_pTable.FixFieldType("DETAILS", "10"));
        Assert.Equal("1", m_pTable.FixFieldType("DURATIONDAYSUP", "3"));
        Assert.Equal("2", m_pTable.FixFieldType("PRIORITY", "2"));
        // Each field list entry is display name, field name, type code, table name and an empty
        // flags part, each followed by a newline.
        Assert.Contains("Details\nDETAILS\n5\nTBL_ACTIVITY\n\n", m_pTable.GetFieldList().ToArray());
        Assert.Contains("Duration (Days)\nDURATIONDAYSUP\n1\nTBL_ACTIVITY\n\n", m_pTable.GetFieldList().ToArray());
    }

    [Fact]
    public void ContactLinksOrganizerAndGroups()
    {
        Contact pAnn = NewContact(), pBob = NewContact();
        User pOther = new User();
        m_pActFW.Users.Add(pOther);
        m_pActFW.Groups.CreateGroup("Sales", false);
        m_pActFW.Groups.CreateGroup("Leads", false);

        m_pTable.AddRecord();
        m_pTable.SetField("REGARDING", "Lunch");
        // Tab-separated contact ids. The random id matches no contact and is dropped without
        // making SetField fail.
        Assert.True(m_pTable.SetField("CLXCONTACTLINKS", pAnn.ID + "\t" + Guid.NewGuid() + "\t" + pBob.ID));
        Assert.True(m_pTable.SetField("ORGANIZEUSERID", pOther.UserId.ToString()));
        // An unknown user id is refused, and the organiser set just before stays.
        Assert.False(m_pTable.SetField("ORGANIZEUSERID", Guid.NewGuid().ToString()));
        // Group names match regardless of case and come back in their stored spelling. The unknown
        // Nobody is left out.
        Assert.True(m_pTable.SetField("CLXGROUPS", "leads;Nobody;"));
        m_pTable.SaveRecord();

        Assert.Equal(pAnn.ID + "\t" + pBob.ID, m_pTable.GetFieldAsString("CLXCONTACTLINKS"));
        Assert.Equal(pOther.UserId.ToString(), m_pTable.GetFieldAsString("ORGANIZEUSERID"));
        Assert.Equal("Leads", m_pTable.GetFieldAsString("CLXGROUPS"));

        m_pTable.SetField("ACTIVITYCONTACTS", pBob.ID.ToString());
        // Replacing the groups with a list of two gives both back in the order given.
        m_pTable.SetField("CLXGROUPS", "Sales;Leads");
        Assert.Equal(pBob.ID.ToString(), m_pTable.GetFieldAsString("ACTIVITYCONTACTS"));
        Assert.Equal("Sales;Leads", m_pTable.GetFieldAsString("CLXGROUPS"));
    }

    [Fact]
    public void RecurrenceAndExceptionDates()
    {
        m_pTable.AddRecord();
        m_pTable.SetField("REGARDING", "Standup");
        m_pTable.SetField("RECURDAYTYPE", (int)ActivityRecurDayType.Month);
        // The typed-day enum value goes into RECURDAY as an int and comes back through RecurSpec
        // as the same enum.
        m_pTable.SetField("RECURDAY", (int)ActivityRecurTypedDay.Last);
        m_pTable.SaveRecord();
        Activity pActivity = m_pActFW.Activities.GetActivities()[0];
        Assert.Equal(ActivityRecurDayType.Month, pActivity.RecurSpec.DayType);
        Assert.Equal(ActivityRecurTypedDay.Last, pActivity.RecurSpec.Day.TypedDay);

        DateTime dtCleared = new DateTime(2026, 4, 1, 9, 0, 0), dtOld = new DateTime(2026, 5, 1, 9, 0, 0);
        // The arguments are, in order, cleared dates, alarm-cleared dates, deleted dates and
        // status exceptions. The old date is both deleted and carries a status exception.
        m_pActFW.Activities.SetActivityExceptions(pActivity, new[] { dtCleared }, new DateTime[0], new[] { dtOld }, new[] { new StatusException(dtOld) });

        // kept where they were found; a new date joins the deleted ones, an omitted one is dropped
        m_pTable.SetField("EXCEPTIONDATES", "\t2026-04-01 09:00:00\t2026-06-01 09:00:00\t");
        Assert.Equal(new[] { dtCleared }, pActivity.ClearedDates);
        Assert.Equal(new[] { new DateTime(2026, 6, 1, 9, 0, 0) }, pActivity.DeletedDates);
        // The surrounding tabs add no empty entries. The old date, which still has a status
        // exception, follows last in the read-back.
        Assert.Equal("2026-04-01 09:00:00\t2026-06-01 09:00:00\t2026-05-01 09:00:00", m_pTable.GetFieldAsString("EXCEPTIONDATES"));

        m_pActFW.Activities.SetActivityExceptions(pActivity, new DateTime[0], new[] { dtCleared, dtOld }, new DateTime[0], new StatusException[0]);
        // ALARMCLEAREDDATES lists the alarm-cleared dates, tab-joined in the order given.
        Assert.Equal("2026-04-01 09:00:00\t2026-05-01 09:00:00", m_pTable.GetFieldAsString("ALARMCLEAREDDATES"));
    }

    [Fact]
    public void AttachmentSetReadAndDeleted()
    {
        string sFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        // A 1500-byte file, which the size checks below rely on.
        File.WriteAllText(sFile, new string('x', 1500));
        try
        {
            Add("With file", 1);
            m_pTable.SetAttachment(sFile, "Notes");
            Assert.Equal("Notes", m_pTable.GetFieldAsString("ATTACHMENT_DISPLAYNAME"));
            Assert.Equal(".txt", m_pTable.GetFieldAsString("ATTACHMENTFILEEXTENSION"));
            // The 1500-byte file is expected to show as 2 KB, while ATTACHMENT_FILESIZE keeps the
            // exact byte count.
            Assert.Equal("2 KB", m_pTable.GetFieldAsString("ATTACHMENT_FILESIZEDISPLAY"));
            Assert.Equal(1500, m_pTable.GetFieldAsDouble("ATTACHMENT_FILESIZE"));
            Assert.Equal(2, m_pTable.GetFieldAsInt("ATTACHMENT_MATE"));
            Assert.Equal(File.GetLastWriteTime(sFile), m_pTable.GetFieldAsDate("ATTACHMENT_LASTMODIFIED"));
            Assert.False(m_pTable.GetFieldAsBool("ATTACHMENT_PERSONAL"));

            // An empty path clears the attachment even though a display name is passed, and
            // ATTACHMENT_MATE then reads -1 instead of 2.
            m_pTable.SetAttachment("", "Notes");
            Assert.Equal("", m_pTable.GetFieldAsString("ATTACHMENT_DISPLAYNAME"));
            Assert.Equal(-1, m_pTable.GetFieldAsInt("ATTACHMENT_MATE"));
        }
        finally
        {
            // Runs even when an assertion fails, so no temporary file is left behind.
            File.Delete(sFile);
        }
    }

    [Fact]
    public void CompleteRecordClearsWithHistory()
    {
        // History types 4 and 7: the completion code "7" below must pick Call Made.
        m_pActFW.Histories.HistoryTypes.Add(new HistoryType(4, "Meeting Held"));
        m_pActFW.Histories.HistoryTypes.Add(new HistoryType(7, "Call Made"));
        string sId = Add("Call", 1);
        // Cleared activities are hidden, so once the call is completed and cleared the table count
        // drops to zero.
        m_pTable.SetFlag("FILTER_CLEARED", true);

        // An unknown id fails and adds no history, as the single history asserted below shows.
        Assert.False(m_pTable.CompleteRecord(Guid.NewGuid().ToString(), false, "7"));
        Assert.True(m_pTable.CompleteRecord(sId, false, "7"));

        History pHistory = Assert.Single(m_pActFW.Histories.Histories);
        Assert.Equal("Call Made", pHistory.HistoryType.ActivityTypeName);
        Assert.Equal(sId, pHistory.Activity.ActivityId.ToString());
        Assert.True(pHistory.Activity.IsCleared);
        Assert.Equal(0, m_pTable.GetCount());
    }
}
