// Stand-in for Act.Framework, the CRM's SDK (not served): phone numbers.
using System;
using System.Text;
using Act.Framework.Database;
using Act.Framework.Import;
using Act.Framework.MutableEntities;

namespace Act.Framework.Phones
{
	public class PhoneNumber
	{
		public PhoneNumber(int iCountryCode, string sDigits)
		{
			CountryCode = iCountryCode;
			Digits = sDigits;
		}

		public int CountryCode { get; private set; }
		public string Digits { get; private set; }

		// 613-555-1212, 555-1212, or the digits as they are
		public string FormattedNumber
		{
			get
			{
				if (Digits.Length == 10)
				{
					return Digits.Substring(0, 3) + "-" + Digits.Substring(3, 3) + "-" + Digits.Substring(6);
				}
				return Digits.Length == 7 ? Digits.Substring(0, 3) + "-" + Digits.Substring(3) : Digits;
			}
		}

		public override string ToString()
		{
			return "+" + CountryCode + " " + FormattedNumber;
		}
	}

	public class PhoneNumberFieldDescriptor : DBFieldDescriptor
	{
		public PhoneNumberFieldDescriptor(string sTableName, string sColumnName, string sDisplayName)
			: base(sTableName, sColumnName, sDisplayName, FieldDataType.FieldPhone)
		{
		}
	}

	public class PhoneManager
	{
		private readonly ActFramework m_pActFW;

		internal PhoneManager(ActFramework pActFW)
		{
			m_pActFW = pActFW;
		}

		// pEntity is the entity the number is for; the stand-in keeps no country per entity.
		public PhoneNumber GetPhoneNumberFromString(string sPhone, MutableEntity pEntity)
		{
			return PhoneNumberParser.Parse(sPhone);
		}

		public PhoneNumberFieldDescriptor GetPhoneNumberFieldDescriptor(string sName)
		{
			return m_pActFW.Contacts.Fields.Find(sName) as PhoneNumberFieldDescriptor;
		}
	}
}

namespace Act.Framework.Import
{
	// "+44 20 7946 0018", "(613) 555-1212": a leading +code is the country (1 when none), the
	// other digits are the number.
	public static class PhoneNumberParser
	{
		public static Phones.PhoneNumber Parse(string sPhone)
		{
			string sText = sPhone.Trim();
			int iCountryCode = 1;
			if (sText.StartsWith("+"))
			{
				int iEnd = 1;
				while (iEnd < sText.Length && char.IsDigit(sText[iEnd]))
				{
					iEnd++;
				}
				iCountryCode = int.Parse(sText.Substring(1, iEnd - 1));
				sText = sText.Substring(iEnd);
			}
			StringBuilder sbDigits = new StringBuilder();
			foreach (char c in sText)
			{
				if (char.IsDigit(c))
				{
					sbDigits.Append(c);
				}
			}
			return new Phones.PhoneNumber(iCountryCode, sbDigits.ToString());
		}
	}
}
