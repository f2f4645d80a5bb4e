/*
 * The contact table is tested over an in-memory framework created anew for each test. Add fills
 * first and last name and, optionally, a business phone, then saves and returns the contact id.
 * Names walks the table from MoveFirst through MoveNext collecting last names. The tests cover
 * sorting and positions, typed field reads, the add, edit, cancel and save cycle, field lists with
 * web links, group restriction, secondary contacts, and web info built from link templates. A
 * second table over the same framework sees changes made elsewhere only after RefreshTable.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.MutableEntities;
using Xunit;

public class ContactTableTests
{
    readonly ActFramework m_pActFW = new ActFramework();
    readonly SellazaAct7ContactTable m_pTable;

    public ContactTableTests()
    {
        m_pTable = new SellazaAct7ContactTable(m_pActFW);
        m_pTable.Open();
    }

    string Add(string sFirst, string sLast, string sPhone = null)
    {
        Assert.True(m_pTable.AddRecord());
        m_pTable.SetField("FIRSTNAME", sFirst);
        m_pTable.SetField("LASTNAME", sLast);
        if (sPhone != null)
        {
            m_pTable.SetField("BUSINESS_PHONE", sPhone);
        }
        Assert.True(m_pTable.SaveRecord());
        // Read after SaveRecord, while the new contact is still current.
        return m_pTable.GetFieldAsString("CONTACTID");
    }

    string Names()
    {
        string sNames = "";
        for (bool b = m_pTable.MoveFirst(); b; b = m_pTable.MoveNext())
        {
            sNames += m_pTable.GetFieldAsString("LASTNAME") + ";";
        }
        return sNames;
    }

    [Fact]
    public void OpenSortAndBrowse()
    {
        string sBrownId = Add("Al", "Brown");
        Add("Cy", "Adams");
        Add("Di", "Cole");

        Assert.Equal(3, m_pTable.GetCount());
        // Added as Brown, Adams, Cole, the unsorted table lists them newest first.
        Assert.Equal("Cole;Adams;Brown;", Names());

        Assert.True(m_pTable.Sort("LASTNAME", true));
        Assert.Equal("Adams;Brown;Cole;", Names());
        // A field name may carry the table prefix, and the sort is now descending.
        m_pTable.Sort("TBL_CONTACT.LASTNAME", false);
        Assert.Equal("Cole;Brown;Adams;", Names());

        Assert.True(m_pTable.MoveToRecord(sBrownId));
        // Positions count from zero: in Cole, Brown, Adams order, Brown is at 1.
        Assert.Equal(1, m_pTable.GetPos());
        Assert.True(m_pTable.MoveToPos(2));
        Assert.Equal("Adams", m_pTable.GetFieldAsString("LASTNAME"));
        // With three rows the last position is 2, so MoveNext from it and MoveToPos(3) both report
        // false.
        Assert.False(m_pTable.MoveNext());
        Assert.False(m_pTable.MoveToPos(3));
        Assert.False(m_pTable.MoveToRecord(Guid.NewGuid().ToString()));

        SellazaAct7ContactTable pOther = new SellazaAct7ContactTable(m_pActFW);
        pOther.Open();
        pOther.AddRecord();
        pOther.SetField("LASTNAME", "Baker");
        pOther.SaveRecord();
        // A contact saved through another table is not seen here until RefreshTable, which keeps
        // the descending sort.
        Assert.Equal(3, m_pTable.GetCount());
        m_pTable.RefreshTable();
        Assert.Equal("Cole;Brown;Baker;Adams;", Names());
    }

    [Fact]
    public void ReadFieldsOfEachType()
    {
        Add("Ann", "Lee", "(613) 555-1212");
        m_pTable.SetField("MOBILE_PHONE", "+44 20 7946 0018");
        m_pTable.SetField("EMPLOYEES", "42");
        // A boxed double goes through the ValueType overload, and CLIENT takes the text True for a
        // bool field.
        m_pTable.SetField("REVENUE", (ValueType)1234.5);
        m_pTable.SetField("CLIENT", "True");
        m_pTable.SetField("PHOTO", Png());
        m_pTable.SaveRecord();

        Assert.Equal("Lee", m_pTable.GetFieldAsString("LASTNAME"));
        // Phones read back normalised: the country code leads, and the remaining digits are
        // grouped as three, three and four.
        Assert.Equal("+1 613-555-1212", m_pTable.GetFieldAsString("BUSINESS_PHONE"));
        Assert.Equal("+44 207-946-0018", m_pTable.GetPhoneFieldAsString("MOBILE_PHONE"));
        Assert.Equal(42, m_pTable.GetFieldAsInt("EMPLOYEES"));
        Assert.Equal(1234.5, m_pTable.GetFieldAsDouble("REVENUE"));
        Assert.True(m_pTable.GetFieldAsBool("CLIENT"));
        // CREATEDATE is set on save, so its day is today.
        Assert.Equal(DateTime.Today, m_pTable.GetFieldAsDate("CREATEDATE").Date);
        // The string form of a date field equals Module1.DateTimeToSellazaString of its date
        // value.
        Assert.Equal(Module1.DateTimeToSellazaString(m_pTable.GetFieldAsDate("EDITDATE")), m_pTable.GetFieldAsString("EDITDATE"));
        byte[] cbJpeg = m_pTable.GetFieldAsBinary("PHOTO");
        // PNG bytes were stored, but the photo reads back as JPEG data starting with the FF D8
        // marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { cbJpeg[0], cbJpeg[1] });

        // empty fields
        Assert.Equal("", m_pTable.GetFieldAsString("CITY"));
        // A missing field reads as a date in year 1900 and as false. An empty field reads as an
        // empty string, or as null in binary form.
        Assert.Equal(1900, m_pTable.GetFieldAsDate("NOSUCHFIELD").Year);
        Assert.False(m_pTable.GetFieldAsBool("NOSUCHFIELD"));
        Assert.Null(m_pTable.GetFieldAsBinary("CITY"));
    }

    static byte[] Png()
    {
        // A 4 by 4 bitmap saved as PNG into memory gives valid image bytes for the PHOTO field.
        using (Bitmap pImage = new Bitmap(4, 4))
        using (MemoryStream pStream = new MemoryStream())
        {
            pImage.Save(pStream, ImageFormat.Png);
            return pStream.ToArray();
        }
    }

    [Fact]
    public void AddEditSaveCancelDelete()
    {
        string sId = Add("Ann", "Lee");

        // a cancelled add leaves nothing behind, and the table goes back to its record
        m_pTable.AddRecord();
        m_pTable.SetField("LASTNAME", "Ghost");
        m_pTable.SetField("CITY", "Nowhere");
        Assert.True(m_pTable.CancelRecord());
        Assert.Single(m_pActFW.Contacts.GetContacts());
        Assert.Equal("Lee", m_pTable.GetFieldAsString("LASTNAME"));

        // a cancelled edit drops the changes
        m_pTable.EditRecord();
        m_pTable.SetField("CITY", "Paris");
        m_pTable.SetField("LASTNAME", "Changed");
        m_pTable.CancelRecord();
        // Saving right after a cancel stores nothing new, so CITY stays empty and the last name is
        // still Lee.
        m_pTable.SaveRecord();
        Assert.Equal("", m_pTable.GetFieldAsString("CITY"));
        Assert.Equal("Lee", m_pTable.GetFieldAsString("LASTNAME"));

        // name parts reach the contact only when saved
        m_pTable.EditRecord();
        m_pTable.SetField("CONTACT", "Ann B. Lee");
        m_pTable.SetField("MIDDLENAME", "B.");
        m_pTable.SetField("EMPLOYEES", "7");
        Assert.Equal("", m_pTable.GetFieldAsString("MIDDLENAME"));
        m_pTable.SaveRecord();
        // CONTACT keeps the full name as typed, and FIRSTNAME is still Ann after the save.
        Assert.Equal("Ann B. Lee", m_pTable.GetFieldAsString("CONTACT"));
        Assert.Equal("B.", m_pTable.GetFieldAsString("MIDDLENAME"));
        Assert.Equal("Ann", m_pTable.GetFieldAsString("FIRSTNAME"));
        // EMPLOYEES, given as text, reads back as the number 7.
        Assert.Equal(7, m_pTable.GetFieldAsInt("EMPLOYEES"));

        // An unknown id is refused. Deleting the real one empties both the table and the
        // framework.
        Assert.False(m_pTable.DeleteRecord(Guid.NewGuid().ToString(), false));
        Assert.True(m_pTable.DeleteRecord(sId, false));
        Assert.Equal(0, m_pTable.GetCount());
        Assert.Empty(m_pActFW.Contacts.GetContacts());
    }

    [Fact]
    public void FieldListsWithAndWithoutWebInfo()
    {
        MutableEntityURLGroup pLinks = new MutableEntityURLGroup("Maps");
        pLinks.MutableEntityURLs.Add(new MutableEntityURL("City map", "http://maps.test/{Contact.City}"));
        // One web link group with one link, which adds exactly one entry to the full field list.
        m_pActFW.Preferences.UserPreferences.WebLinkGroups.Add(pLinks);

        // Without web info the list has one entry per contact field, sorted by display name, so
        // City comes first and Revenue last.
        ArrayList pFields = m_pTable.GetFieldList(false);
        Assert.Equal(m_pActFW.Contacts.Fields.Count, pFields.Count);
        Assert.Equal("City\nCITY\n1\nTBL_CONTACT\n\n", pFields[0]);
        Assert.Equal("Revenue\nREVENUE\n4\nTBL_CONTACT\n\n", pFields[pFields.Count - 1]);

        ArrayList pAll = m_pTable.GetFieldList();
        Assert.Equal(pFields.Count + 1, pAll.Count);
        // A web link entry uses the link name as display name and group and link name joined by a
        // dot as field name. Its table is WEBINFO and its flag is ReadOnly.
        Assert.Contains("City map\nMaps.City map\n1\nWEBINFO\nReadOnly\n", pAll.ToArray());

        // With sorting off, the list follows the framework's field order, where Contact ID comes
        // first.
        m_pTable.SetFlag("sortfieldlist", false);
        Assert.Equal("Contact ID\nCONTACTID\n1\nTBL_CONTACT\n\n", m_pTable.GetFieldList(false)[0]);
    }

    [Fact]
    public void GroupsRestrictTheTable()
    {
        Group pSales = m_pActFW.Groups.CreateGroup("Sales", false);
        Group pLeads = m_pActFW.Groups.CreateGroup("Leads", true);
        Group pPress = m_pActFW.Groups.CreateGroup("Press", false);
        // Contacts added after SetDefaultGroup join that group. Brown goes to Sales and then also
        // to Leads, while Adams and Cole go to Press.
        m_pTable.SetDefaultGroup(pSales);
        Add("Al", "Brown");
        pLeads.Contacts.Add(m_pTable.GetContact());
        m_pTable.SetDefaultGroup(pPress);
        Add("Cy", "Adams");
        Add("Di", "Cole");

        m_pTable.Sort("LASTNAME", true);
        Assert.Equal("Adams;Brown;Cole;", Names());
        m_pTable.MoveToPos(1);
        // Brown is at position 1 in last-name order. The false call reports only Sales, and the
        // true call reports Leads as well.
        Assert.Equal("Sales", m_pTable.GetGroupNames(false));
        Assert.Equal("Sales;Leads", m_pTable.GetGroupNames(true));
        m_pTable.MoveToPos(0);
        Assert.Equal("Press", m_pTable.GetGroupNames(true));

        // Restricting to Sales and Press gives two groups. After RefreshTable only the current
        // group, index 0 or Sales, is listed.
        m_pTable.SetGroups(new ArrayList { pSales, pPress });
        Assert.Equal(2, m_pTable.GetGroupCount());
        m_pTable.RefreshTable();
        Assert.Equal("Brown;", Names());
        m_pTable.SetCurrentGroupIndex(1);
        // Switching groups leaves the table without a current row until it moves.
        Assert.Equal(-1, m_pTable.GetPos());
        Assert.Equal("Adams;Cole;", Names());
        Assert.False(m_pTable.MoveToGroup(5));
        Assert.Equal(0, m_pTable.GetCurrentGroupIndex());
        Assert.True(m_pTable.MoveToGroup(1));
        // Open after MoveToGroup(1) lists Press, which holds Adams and Cole.
        m_pTable.Open();
        Assert.Equal(2, m_pTable.GetCount());
    }

    [Fact]
    public void SecondaryContactsAndTheirEditDate()
    {
        Add("Pat", "Parent");
        Contact pParent = m_pTable.GetContact();
        DateTime dtParentEdit = m_pTable.GetFieldAsDate("EDITDATE");

        SellazaAct7ContactTable pSecondary = new SellazaAct7ContactTable(m_pActFW);
        // The table is marked secondary and given its parent before Open, and the contact it saves
        // becomes the parent's first secondary contact.
        pSecondary.m_bIsSecondary = true;
        pSecondary.SetParentContact(pParent);
        pSecondary.Open();
        // A short pause so the child's EDITDATE is later than the parent's.
        System.Threading.Thread.Sleep(20);
        pSecondary.AddRecord();
        pSecondary.SetField("LASTNAME", "Child");
        pSecondary.SaveRecord();
        Assert.Equal(1, pSecondary.GetCount());
        Assert.Same(pSecondary.GetContact(), pParent.SecondaryContacts[0]);
        DateTime dtChildEdit = pSecondary.GetFieldAsDate("EDITDATE");

        m_pTable.RefreshTable();
        m_pTable.MoveToRecord(pParent.ID.ToString());
        // Saving the child leaves the parent's own EDITDATE unchanged. Once
        // CHECK_SECONDARY_EDITDATE is set, the table reports the child's later date instead.
        Assert.Equal(dtParentEdit, m_pTable.GetFieldAsDate("EDITDATE"));
        Assert.True(m_pTable.SetFlag("CHECK_SECONDARY_EDITDATE", true));
        Assert.Equal(dtChildEdit, m_pTable.GetFieldAsDate("EDITDATE"));

        // Deleting the parent with true leaves the framework with no contacts.
        Assert.True(m_pTable.DeleteRecord(pParent.ID.ToString(), true));
        Assert.Empty(m_pActFW.Contacts.GetContacts());
    }

    [Fact]
    public void WebInfoResolvesLinksAgainstTheContact()
    {
        Add("Me", "Myself");
        m_pTable.SetField("CITY", "Ottawa");
        m_pTable.SaveRecord();
        // The first contact becomes the current user's own record, so MY.CITY resolves to Ottawa.
        m_pActFW.CurrentUser.MyRecord = m_pTable.GetContact();
        Add("Ann", "Lee");
        m_pTable.SetField("CITY", "New York");
        m_pTable.SaveRecord();

        MutableEntityURLGroup pLinks = new MutableEntityURLGroup("Maps");
        pLinks.MutableEntityURLs.Add(new MutableEntityURL("Route", "http://maps.test/?from={MY.CITY}&to={Contact.City}"));
        pLinks.MutableEntityURLs.Add(new MutableEntityURL("Mobile", "tel:{TBL_CONTACT.MOBILE_PHONE}"));
        pLinks.MutableEntityURLs.Add(new MutableEntityURL("Home", "http://crm.test/"));
        m_pActFW.Preferences.UserPreferences.WebLinkGroups.Add(pLinks);

        // Each link becomes its name, a tab and the resolved URL, and entries are joined by CRLF.
        // The space in New York is encoded as a plus. Mobile, whose field is empty on this
        // contact, is absent from the text, though GetWebInfoList still counts all three links.
        Assert.Equal("Route\thttp://maps.test/?from=Ottawa&to=New+York\r\nHome\thttp://crm.test/", m_pTable.GetWebInfo());
        Assert.Equal(3, m_pTable.GetWebInfoList().Count);
    }
}
