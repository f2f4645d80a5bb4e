// Adds contacts through the contact table, over the in-memory Act.Framework stand-in, and lists
// them by last name with their phone and groups, then schedules a call with the first of them
// through the activity table. Each argument is one contact: First,Last,Phone.
using System;
using Act.Framework;
using Act.Framework.Groups;

internal class Example
{
    private static void Main(string[] args)
    {
      if (args.Length == 0)
      {
        args = new string[] { "Zoe,Young,(613) 555-1212", "Bob,Adams,+44 20 7946 0018" };
      }

      ActFramework pActFW = new ActFramework();
      Group pSales = pActFW.Groups.CreateGroup("Sales", false);
      Group pLeads = pActFW.Groups.CreateGroup("Leads", true);

      SellazaAct7ContactTable pContacts = new SellazaAct7ContactTable(pActFW);
      pContacts.SetDefaultGroup(pSales);
      pContacts.Open();

      foreach (string sArg in args)
      {
        string[] saParts = sArg.Split(',');

        pContacts.AddRecord();
        pContacts.SetField("FIRSTNAME", saParts[0]);
        pContacts.SetField("LASTNAME", saParts[1]);
        pContacts.SetField("BUSINESS_PHONE", saParts[2]);
        pContacts.SaveRecord();
      }

      // A dynamic group's members follow its query; the stand-in is told them directly.
      pLeads.Contacts.Add(pContacts.GetContact());

      pContacts.Sort("LASTNAME", true);

      for (bool bMoved = pContacts.MoveFirst(); bMoved; bMoved = pContacts.MoveNext())
      {
        Console.WriteLine(pContacts.GetFieldAsString("LASTNAME") + ", " + pContacts.GetFieldAsString("FIRSTNAME") + "\t" +
                          pContacts.GetFieldAsString("BUSINESS_PHONE") + "\t" + pContacts.GetGroupNames(true) + "\t" +
                          pContacts.GetFieldAsString("CONTACTID"));
      }

      SellazaAct7ActivityTable pActivities = new SellazaAct7ActivityTable(pActFW);
      pActivities.Open();
      pContacts.MoveFirst();

      pActivities.AddRecord();
      pActivities.SetField("REGARDING", "Call " + pContacts.GetFieldAsString("FIRSTNAME"));
      pActivities.SetField("STARTTIME", DateTime.Today.AddHours(10));
      pActivities.SetField("ENDTIME", DateTime.Today.AddHours(10.5));
      pActivities.SetField("CLXCONTACTLINKS", pContacts.GetFieldAsString("CONTACTID"));
      pActivities.SetField("CLXGROUPS", "Sales");
      pActivities.SaveRecord();

      Console.WriteLine(pActivities.GetFieldAsString("REGARDING") + "\t" + pActivities.GetFieldAsString("STARTTIME") + "\t" +
                        pActivities.GetFieldAsString("CLXCONTACTLINKS") + "\t" + pActivities.GetFieldAsString("CLXGROUPS"));
    }
}
