// Stand-in for Act.Framework, the CRM's SDK (not served): activities and histories.
using System;
using System.Collections.Generic;
using Act.Framework.Activities;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Relations;
using Act.Framework.Security;
using Act.Framework.SupplementalFiles;

namespace Act.Framework.Activities
{
	public enum ActivityRecurDayType
	{
		None = 0,
		Week,
		Month,
		Year,
	}

	public enum ActivityRecurTypedDay
	{
		First = 1,
		Second,
		Third,
		Fourth,
		Last,
	}

	// The day a recurrence falls on: a typed day of the month, or a day number.
	public class ActivityRecurDay
	{
		public ActivityRecurDay(ActivityRecurTypedDay eTypedDay)
		{
			TypedDay = eTypedDay;
		}

		public ActivityRecurDay(int iDay, bool bTyped)
		{
			Day = iDay;
			IsTyped = bTyped;
		}

		public ActivityRecurDay(int iDay)
		{
			Day = iDay;
		}

		public ActivityRecurTypedDay TypedDay { get; private set; }
		public int Day { get; private set; }
		public bool IsTyped { get; private set; }
	}

	public class RecurSpec
	{
		public ActivityRecurDayType DayType { get; set; }
		public ActivityRecurDay Day { get; set; }
		public bool IsEndless { get; set; }
		public DateTime EndDate { get; set; }
	}

	public class StatusException
	{
		public StatusException(DateTime dtDate)
		{
			InvitationStatusDate = dtDate;
		}

		public DateTime InvitationStatusDate { get; private set; }
	}

	// What an activity is made of before ActivityManager.Schedule() stores it.
	public class ActivityTemplate : MutableEntity
	{
		public ActivityTemplate(ActivityManager pManager)
		{
			Manager = pManager;
		}

		public ActivityManager Manager { get; private set; }
		public RecurSpec RecurSpec { get; internal set; } = new RecurSpec();
		public User Organizer { get; set; }
		public RelationList<Contact> Contacts { get; internal set; } = new RelationList<Contact>();
		public RelationList<Group> Groups { get; internal set; } = new RelationList<Group>();

		public override FieldDescriptorCollection Fields
		{
			get { return Manager.Fields; }
		}

		public DateTime StartTime
		{
			get { return (this["STARTTIME"] as DateTime?) ?? default(DateTime); }
		}

		public DateTime EndTime
		{
			get { return (this["ENDTIME"] as DateTime?) ?? default(DateTime); }
		}

		public string Regarding
		{
			get { return (this["REGARDING"] as string) ?? ""; }
		}
	}

	// A scheduled activity.
	public class Activity : ActivityTemplate
	{
		internal Activity(ActivityManager pManager) : base(pManager)
		{
		}

		public Guid ActivityId { get; } = Guid.NewGuid();
		public Attachment Attachment { get; set; }
		public DateTime[] ClearedDates { get; internal set; } = new DateTime[0];
		public DateTime[] AlarmClearedDates { get; internal set; } = new DateTime[0];
		public DateTime[] DeletedDates { get; internal set; } = new DateTime[0];
		public StatusException[] StatusExceptions { get; internal set; } = new StatusException[0];

		public int ActivityTypeId
		{
			get { return Convert.ToInt32(this["ACTIVITYTYPEID"] ?? 0); }
		}

		public bool IsCleared
		{
			get { return Convert.ToBoolean(this["ISCLEARED"] ?? false); }
		}

		public DateTime CreateDate
		{
			get { return (DateTime)this["CREATEDATE"]; }
		}

		public override void Update()
		{
			this["EDITDATE"] = DateTime.Now;
			base.Update();
		}
	}

	public class ActivityManager
	{
		private readonly ActFramework m_pActFW;
		private readonly List<Activity> m_pActivities = new List<Activity>();

		internal ActivityManager(ActFramework pActFW)
		{
			m_pActFW = pActFW;
			Fields = new FieldDescriptorCollection("Activity");
			Add("ACTIVITYID", "Activity ID", FieldDataType.FieldCharacter);
			Add("ACTIVITYTYPEID", "Type", FieldDataType.FieldNumber);
			Add("REGARDING", "Regarding", FieldDataType.FieldCharacter);
			Add("LOCATION", "Location", FieldDataType.FieldCharacter);
			Add("DETAILS", "Details", FieldDataType.FieldMemo);
			Add("STARTTIME", "Start Time", FieldDataType.FieldDateTime);
			Add("ENDTIME", "End Time", FieldDataType.FieldDateTime);
			Add("DURATIONDAYSUP", "Duration (Days)", FieldDataType.FieldDouble);
			Add("PRIORITY", "Priority", FieldDataType.FieldNumber);
			Add("ISCLEARED", "Cleared", FieldDataType.FieldYesNo);
			Add("CREATEDATE", "Create Date", FieldDataType.FieldDateTime);
			Add("EDITDATE", "Edit Date", FieldDataType.FieldDateTime);
		}

		private void Add(string sColumn, string sDisplayName, FieldDataType eType)
		{
			Fields.Add(new FieldDescriptor("TBL_ACTIVITY", sColumn, sDisplayName, eType));
		}

		public FieldDescriptorCollection Fields { get; private set; }

		public FieldDescriptor GetFieldDescriptor(string sName)
		{
			return Fields.Find(sName) as FieldDescriptor;
		}

		// Stores a new activity made from the template, organized by the current user unless the
		// template names another.
		public Activity Schedule(ActivityTemplate pTemplate)
		{
			Activity pActivity = new Activity(this);
			foreach (DBFieldDescriptor pField in Fields)
			{
				pActivity[pField.ColumnName] = pTemplate[pField.ColumnName];
			}
			pActivity["ACTIVITYID"] = pActivity.ActivityId.ToString();
			pActivity["CREATEDATE"] = DateTime.Now;
			pActivity.RecurSpec = pTemplate.RecurSpec;
			pActivity.Organizer = pTemplate.Organizer ?? m_pActFW.CurrentUser;
			pActivity.Contacts = pTemplate.Contacts;
			pActivity.Groups = pTemplate.Groups;
			pActivity.Update();
			m_pActivities.Add(pActivity);
			return pActivity;
		}

		public Activity[] GetActivities()
		{
			return m_pActivities.ToArray();
		}

		public Activity GetActivity(Guid pId)
		{
			return m_pActivities.Find(a => a.ActivityId == pId);
		}

		public void DeleteActivity(Activity pActivity)
		{
			m_pActivities.Remove(pActivity);
		}

		public void SetActivityExceptions(Activity pActivity, DateTime[] dtaCleared, DateTime[] dtaAlarmCleared, DateTime[] dtaDeleted, StatusException[] pStatus)
		{
			pActivity.ClearedDates = dtaCleared;
			pActivity.AlarmClearedDates = dtaAlarmCleared;
			pActivity.DeletedDates = dtaDeleted;
			pActivity.StatusExceptions = pStatus;
		}

		// Marks the activity done; with a history type, a history of it is recorded.
		public void ClearActivity(Activity pActivity, HistoryType pHistoryType)
		{
			pActivity["ISCLEARED"] = true;
			pActivity.Update();
			if (pHistoryType != null)
			{
				m_pActFW.Histories.Histories.Add(new History(pActivity, pHistoryType));
			}
		}
	}
}

namespace Act.Framework.Histories
{
	public class HistoryType
	{
		public HistoryType(int iHistoryTypeId, string sActivityTypeName)
		{
			HistoryTypeId = iHistoryTypeId;
			ActivityTypeName = sActivityTypeName;
		}

		public int HistoryTypeId { get; private set; }
		public string ActivityTypeName { get; private set; }
	}

	// The record that an activity was done.
	public class History
	{
		public History(Activity pActivity, HistoryType pHistoryType)
		{
			Activity = pActivity;
			HistoryType = pHistoryType;
			Date = DateTime.Now;
		}

		public Activity Activity { get; private set; }
		public HistoryType HistoryType { get; private set; }
		public DateTime Date { get; private set; }
	}

	public class HistoryManager
	{
		public List<HistoryType> HistoryTypes { get; } = new List<HistoryType>();
		public List<History> Histories { get; } = new List<History>();

		public HistoryType[] GetHistoryTypes()
		{
			return HistoryTypes.ToArray();
		}
	}
}
