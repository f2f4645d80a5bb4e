// Stand-in for Act.Framework, the CRM's SDK (not served): an in-memory framework that keeps, for
// its life, what 003_part reads and writes. The framework, its user and preferences, and the
// small types the other files share.
using System;
using System.Collections;
using System.Collections.Generic;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Interfaces;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Framework.Security;
using Act.Framework.SupplementalFiles;
using Act.Framework.Utilities;

namespace Act.Framework
{
	public class ActFramework
	{
		public ActFramework()
		{
			CurrentUser = new User();
			Preferences = new Preferences();
			Contacts = new ContactManager(this);
			Groups = new GroupManager();
			PhoneManager = new PhoneManager(this);
			Activities = new ActivityManager(this);
			Histories = new HistoryManager();
			SupplementalFileManager = new SupplementalFileManager(this);
			Users.Add(CurrentUser);
		}

		public User CurrentUser { get; private set; }
		public List<User> Users { get; } = new List<User>();
		public Preferences Preferences { get; private set; }
		public ContactManager Contacts { get; private set; }
		public GroupManager Groups { get; private set; }
		public PhoneManager PhoneManager { get; private set; }
		public ActivityManager Activities { get; private set; }
		public HistoryManager Histories { get; private set; }
		public SupplementalFileManager SupplementalFileManager { get; private set; }
	}
}

namespace Act.Framework.Security
{
	// The user logged in to the framework; MyRecord is the user's own contact.
	public class User
	{
		public Guid UserId { get; } = Guid.NewGuid();
		public Contact MyRecord { get; set; }
	}
}

namespace Act.Framework.Utilities
{
	public class Preferences
	{
		public UserPreferences UserPreferences { get; } = new UserPreferences();
	}

	public class UserPreferences
	{
		public List<MutableEntityURLGroup> WebLinkGroups { get; } = new List<MutableEntityURLGroup>();
	}
}

namespace Act.Framework.Interfaces
{
	// An item that keeps its field values by column name.
	public interface IFieldValues
	{
		object this[string sColumn] { get; set; }
	}
}

namespace Act.Framework.Relations
{
	// The entities that one entity is linked to: a group's members, a contact's secondary contacts.
	public class RelationList<T> : List<T>
	{
	}
}

namespace Act.Shared.Collections
{
	// Orders items by the value of one column; an empty value comes first.
	public class FieldValueComparer : IComparer
	{
		private readonly string m_sColumn;
		private readonly bool m_bAscending;

		public FieldValueComparer(string sColumn, bool bAscending)
		{
			m_sColumn = sColumn;
			m_bAscending = bAscending;
		}

		public int Compare(object x, object y)
		{
			object a = ((IFieldValues)x)[m_sColumn];
			object b = ((IFieldValues)y)[m_sColumn];
			int i;
			if (a == null || b == null)
			{
				i = (a == null ? 0 : 1) - (b == null ? 0 : 1);
			}
			else if (a is IComparable && a.GetType() == b.GetType())
			{
				i = Comparer.DefaultInvariant.Compare(a, b);
			}
			else
			{
				i = string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
			}
			return m_bAscending ? i : -i;
		}
	}
}
