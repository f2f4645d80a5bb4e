using System;
using System.Collections;
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Groups;

namespace SellazaAct7Lists
{
  /// <summary>
  /// One list of the framework's items, by type: 'C' contacts, 'G' groups, 'g' dynamic groups,
  /// 'A' activities.
  /// </summary>
  internal class ListManager
  {
    protected ActFramework m_pActFW;
    protected char         m_cType;
    protected ArrayList    m_pItems;

    public ListManager(ActFramework pActFW, char cType)
    {
      m_pActFW  = pActFW;
      m_cType   = cType;
      m_pItems  = new ArrayList();
    }

    public int Count { get { return m_pItems.Count; } }

    public object this[int iIndex] { get { return m_pItems[iIndex]; } }

    public int IndexOf(object pItem) { return m_pItems.IndexOf(pItem); }

    public void RetrieveList()
    {
      m_pItems.Clear();

      if (m_cType == 'C')
      {
        m_pItems.AddRange(m_pActFW.Contacts.GetContacts());
      }
      else if (m_cType == 'A')
      {
        m_pItems.AddRange(m_pActFW.Activities.GetActivities());
      }
      else
      {
        foreach (Group pGroup in m_pActFW.Groups.GetGroups())
        {
          if (pGroup.IsDynamic == (m_cType == 'g'))
          {
            m_pItems.Add(pGroup);
          }
        }
      }
    }

    /// <summary>
    /// 'G' and 'g': the groups holding the contact; 'C': its secondary contacts. pOrder sorts the
    /// list (null keeps the stored order).
    /// </summary>
    public void RetrieveListByContact(Contact pContact, IComparer pOrder)
    {
      if (m_cType == 'C')
      {
        m_pItems = (pContact != null) ? new ArrayList(pContact.SecondaryContacts) : new ArrayList();
      }
      else
      {
        m_pItems = new ArrayList();

        foreach (Group pGroup in m_pActFW.Groups.GetGroups())
        {
          if (pGroup.IsDynamic == (m_cType == 'g') && pGroup.Contacts.Contains(pContact))
          {
            m_pItems.Add(pGroup);
          }
        }
      }

      Sort(pOrder);
    }

    /// <summary>
    /// 'C': the members of the group.
    /// </summary>
    public void RetrieveListByGroup(Group pGroup)
    {
      m_pItems = new ArrayList(pGroup.Contacts);
    }

    /// <summary>
    /// 'G' and 'g': the groups linked to the activity.
    /// </summary>
    public void RetrieveListByActivity(Activity pActivity)
    {
      m_pItems = new ArrayList();

      foreach (Group pGroup in pActivity.Groups)
      {
        if (pGroup.IsDynamic == (m_cType == 'g'))
        {
          m_pItems.Add(pGroup);
        }
      }
    }

    /// <summary>
    /// Keeps only the items that pass the test.
    /// </summary>
    public void Filter(Predicate<object> pKeep)
    {
      m_pItems = new ArrayList(Array.FindAll(m_pItems.ToArray(), pKeep));
    }

    public void Sort(IComparer pOrder)
    {
      if (pOrder != null)
      {
        m_pItems.Sort(pOrder);
      }
    }
  }

  /// <summary>
  /// The type of a field of the activity table that nothing uses.
  /// </summary>
  internal class SellazaActivityListSplit
  {
  }
}
