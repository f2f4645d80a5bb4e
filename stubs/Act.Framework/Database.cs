// Stand-in for Act.Framework, the CRM's SDK (not served): field descriptors.
using System;
using System.Collections.Generic;
using Act.Framework.Database;
using Act.Framework.Interfaces;

namespace Act.Framework.Database
{
	public enum FieldDataType
	{
		FieldCharacter = 1,
		FieldNumber,
		FieldDouble,
		FieldCurrency,
		FieldYesNo,
		FieldDate,
		FieldDateTime,
		FieldPhone,
		FieldImage,
		FieldMemo,
	}

	// One field of a table; it reads and writes the value of an item (IFieldValues) by column.
	public class DBFieldDescriptor
	{
		public DBFieldDescriptor(string sTableName, string sColumnName, string sDisplayName, FieldDataType eType)
		{
			TableName = sTableName;
			ColumnName = sColumnName;
			DisplayName = sDisplayName;
			ACTFieldType = eType;
		}

		public string TableName { get; private set; }
		public string ColumnName { get; private set; }
		public string DisplayName { get; private set; }
		public FieldDataType ACTFieldType { get; private set; }

		public string Name
		{
			get { return TableName + "." + ColumnName; }
		}

		public object GetValue(object pItem)
		{
			return ((IFieldValues)pItem)[ColumnName];
		}

		public void SetValue(object pItem, object pValue)
		{
			((IFieldValues)pItem)[ColumnName] = pValue;
		}
	}

	// A field of the activity table.
	public class FieldDescriptor : DBFieldDescriptor
	{
		public FieldDescriptor(string sTableName, string sColumnName, string sDisplayName, FieldDataType eType)
			: base(sTableName, sColumnName, sDisplayName, eType)
		{
		}
	}
}

namespace Act.Framework.ComponentModel
{
	// The fields of one table; Alias is the name that web links use for it ("Contact").
	public class FieldDescriptorCollection : List<DBFieldDescriptor>
	{
		public FieldDescriptorCollection(string sAlias)
		{
			Alias = sAlias;
		}

		public string Alias { get; private set; }

		// By name (TABLE.COLUMN), column, display name or alias (Alias.Display Name); null when none.
		public DBFieldDescriptor Find(string sName)
		{
			return sName == null ? null : base.Find(d =>
				string.Equals(sName, d.Name, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(sName, d.ColumnName, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(sName, d.DisplayName, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(sName, Alias + "." + d.DisplayName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
