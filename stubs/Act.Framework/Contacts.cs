// Stand-in for Act.Framework, the CRM's SDK (not served): contacts, groups and web links.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Interfaces;
using Act.Framework.MutableEntities;
using Act.Framework.Relations;
using Act.Framework.Utilities;
using Act.Framework.Utilities.Text.Encoding;

namespace Act.Framework.MutableEntities
{
	// Keeps field values by column. Changes stay pending until Update() stores them;
	// CancelUpdate() drops them.
	public abstract class MutableEntity : IFieldValues
	{
		/// <summary>
		/// Field values and pending changes are kept only in these two dictionaries for the life of
		/// the object. In this stub, Update() only moves pending values into m_pValues, while the
		/// SDK's entities store their changes in the database.
		/// </summary>
		private readonly Dictionary<string, object> m_pValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> m_pPending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string sColumn]
		{
			get
			{
				object pValue;
				return m_pPending.TryGetValue(sColumn, out pValue) || m_pValues.TryGetValue(sColumn, out pValue) ? pValue : null;
			}
			set { m_pPending[sColumn] = value; }
		}

		public abstract FieldDescriptorCollection Fields { get; }

		public virtual void Update()
		{
			Commit();
		}

		public void CancelUpdate()
		{
			m_pPending.Clear();
		}

		protected void Commit()
		{
			foreach (KeyValuePair<string, object> pPair in m_pPending)
			{
				m_pValues[pPair.Key] = pPair.Value;
			}
			m_pPending.Clear();
		}
	}

	public class MutableEntityURLGroup
	{
		public MutableEntityURLGroup(string sName)
		{
			Name = sName;
		}

		public string Name { get; private set; }
		public ArrayList MutableEntityURLs { get; } = new ArrayList();
	}

	// A web link: a URL whose {field} references take the values of an entity; {MY.field} takes
	// them from the user's own record, {Contact.Display Name} names a field by its alias.
	public class MutableEntityURL
	{
		private static readonly Regex FieldReference = new Regex(@"\{([^{}]+)\}");

		public MutableEntityURL(string sName, string sSourceURL)
		{
			Name = sName;
			SourceURL = sSourceURL;
		}

		public string Name { get; private set; }
		public string SourceURL { get; private set; }
		public MutableEntity MutableEntity { get; set; }

		public static string ReplaceFieldAliasWithFieldNames(FieldDescriptorCollection pFields, string sURL)
		{
			return FieldReference.Replace(sURL, m =>
			{
				DBFieldDescriptor pField = m.Groups[1].Value.StartsWith(pFields.Alias + ".", StringComparison.OrdinalIgnoreCase) ? pFields.Find(m.Groups[1].Value) : null;
				return pField != null ? "{" + pField.Name + "}" : m.Value;
			});
		}

		public static ArrayList ExtractFieldsFromString(string sURL)
		{
			ArrayList pNames = new ArrayList();
			foreach (Match m in FieldReference.Matches(sURL))
			{
				pNames.Add(m.Groups[1].Value);
			}
			return pNames;
		}

		// The value of the field as text ("" when empty); a MY. prefix is passed over.
		public static string GetFieldValue(MutableEntity pEntity, string sFieldName)
		{
			if (sFieldName.StartsWith("MY.", StringComparison.OrdinalIgnoreCase))
			{
				sFieldName = sFieldName.Substring(3);
			}
			DBFieldDescriptor pField = pEntity == null ? null : pEntity.Fields.Find(sFieldName);
			object pValue = pField == null ? null : pField.GetValue(pEntity);
			return Convert.ToString(pValue, CultureInfo.InvariantCulture);
		}

		// sURL with each reference replaced by its value, URL-encoded with sSpace for a space;
		// sFallback when sURL is empty.
		public static string GetResolvedURL(MutableEntity pEntity, string sURL, string sFallback, string sSpace)
		{
			if (string.IsNullOrEmpty(sURL))
			{
				sURL = sFallback;
			}
			Contact pContact = pEntity as Contact;
			MutableEntity pMine = pContact != null ? pContact.Manager.GetMyRecord() : null;
			return FieldReference.Replace(sURL, m =>
			{
				string sName = m.Groups[1].Value;
				MutableEntity pSource = sName.StartsWith("MY.", StringComparison.OrdinalIgnoreCase) ? pMine : pEntity;
				return UrlEncoder.Encode(GetFieldValue(pSource, sName), sSpace);
			});
		}
	}
}

namespace Act.Framework.Utilities.Text.Encoding
{
	public static class UrlEncoder
	{
		public static string Encode(string sValue, string sSpace)
		{
			return Uri.EscapeDataString(sValue).Replace("%20", sSpace);
		}
	}
}

namespace Act.Framework.Contacts
{
	public class Contact : MutableEntity
	{
		internal Contact(ContactManager pManager)
		{
			Manager = pManager;
			ID = Guid.NewGuid();
			this["CONTACTID"] = ID.ToString();
		}

		public Guid ID { get; private set; }
		public ContactManager Manager { get; private set; }
		public RelationList<Contact> SecondaryContacts { get; } = new RelationList<Contact>();

		public override FieldDescriptorCollection Fields
		{
			get { return Manager.Fields; }
		}

		// Stores the contact: the first time with its create date, each time with its edit date.
		public override void Update()
		{
			if (!Manager.All.Contains(this))
			{
				this["CREATEDATE"] = DateTime.Now;
				Manager.All.Add(this);
			}
			this["EDITDATE"] = DateTime.Now;
			Commit();
		}
	}

	public class ContactManager
	{
		private readonly ActFramework m_pActFW;

		internal ContactManager(ActFramework pActFW)
		{
			m_pActFW = pActFW;
			Fields = new FieldDescriptorCollection("Contact");
			Add("CONTACTID", "Contact ID", FieldDataType.FieldCharacter);
			Add("CONTACT", "Contact", FieldDataType.FieldCharacter);
			Add("FIRSTNAME", "First Name", FieldDataType.FieldCharacter);
			Add("MIDDLENAME", "Middle Name", FieldDataType.FieldCharacter);
			Add("LASTNAME", "Last Name", FieldDataType.FieldCharacter);
			Add("CITY", "City", FieldDataType.FieldCharacter);
			Fields.Add(new Phones.PhoneNumberFieldDescriptor("TBL_CONTACT", "BUSINESS_PHONE", "Phone"));
			Fields.Add(new Phones.PhoneNumberFieldDescriptor("TBL_CONTACT", "MOBILE_PHONE", "Mobile Phone"));
			Add("EMPLOYEES", "Employees", FieldDataType.FieldNumber);
			Add("REVENUE", "Revenue", FieldDataType.FieldCurrency);
			Add("CLIENT", "Client", FieldDataType.FieldYesNo);
			Add("CREATEDATE", "Create Date", FieldDataType.FieldDateTime);
			Add("EDITDATE", "Edit Date", FieldDataType.FieldDateTime);
			Add("PHOTO", "Photo", FieldDataType.FieldImage);
		}

		private void Add(string sColumn, string sDisplayName, FieldDataType eType)
		{
			Fields.Add(new DBFieldDescriptor("TBL_CONTACT", sColumn, sDisplayName, eType));
		}

		/// <summary>
		/// Contacts are kept only in this in-memory list, so they last only as long as the process.
		/// The SDK, by contrast, reads and stores contacts in its database.
		/// </summary>
		internal List<Contact> All { get; } = new List<Contact>();

		public FieldDescriptorCollection Fields { get; private set; }

		// A new contact, stored by its Update().
		public Contact CreateContact()
		{
			return new Contact(this);
		}

		public Contact[] GetContacts()
		{
			return All.ToArray();
		}

		public Contact GetContact(Guid pId)
		{
			return All.Find(c => c.ID == pId);
		}

		public Contact GetMyRecord()
		{
			return m_pActFW.CurrentUser.MyRecord;
		}

		public DBFieldDescriptor GetFieldDescriptor(string sName)
		{
			return Fields.Find(sName);
		}

		// Removes the contact from the database, its groups and its parent's secondary contacts.
		public void DeleteContact(Contact pContact)
		{
			All.Remove(pContact);
			foreach (Contact pOther in All)
			{
				pOther.SecondaryContacts.Remove(pContact);
			}
			foreach (Groups.Group pGroup in m_pActFW.Groups.GetGroups())
			{
				pGroup.Contacts.Remove(pContact);
			}
		}
	}

	// The web links of the user's preferences; sGroupName names one group, "" takes them all.
	public class ContactURLs
	{
		public ContactURLs(UserPreferences pPreferences, string sGroupName, ContactManager pContacts)
		{
			foreach (MutableEntityURLGroup pGroup in pPreferences.WebLinkGroups)
			{
				if (sGroupName.Length == 0 || pGroup.Name == sGroupName)
				{
					MutableEntityURLGroups.Add(pGroup);
				}
			}
		}

		public ArrayList MutableEntityURLGroups { get; } = new ArrayList();
	}
}

namespace Act.Framework.Groups
{
	// A group of contacts; a dynamic group is one whose members follow a query.
	public class Group
	{
		internal Group(string sName, bool bDynamic)
		{
			Name = sName;
			IsDynamic = bDynamic;
		}

		public Guid ID { get; } = Guid.NewGuid();
		public string Name { get; private set; }
		public bool IsDynamic { get; private set; }
		public RelationList<Contact> Contacts { get; } = new RelationList<Contact>();
	}

	public class GroupManager
	{
		private readonly List<Group> m_pGroups = new List<Group>();

		public Group CreateGroup(string sName, bool bDynamic)
		{
			Group pGroup = new Group(sName, bDynamic);
			m_pGroups.Add(pGroup);
			return pGroup;
		}

		public Group[] GetGroups()
		{
			return m_pGroups.ToArray();
		}
	}
}
