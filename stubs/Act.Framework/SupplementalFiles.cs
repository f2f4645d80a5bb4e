// Stand-in for Act.Framework, the CRM's SDK (not served): file attachments.
using System;
using System.IO;
using Act.Framework.Activities;

namespace Act.Framework.SupplementalFiles
{
	// What an attachment belongs to.
	public enum AttachmentMate
	{
		Contact = 1,
		Activity,
	}

	// A file attached to an entity, described as it was when attached.
	public class Attachment
	{
		public Attachment(AttachmentMate eMate, string sFileName, string sDisplayName, bool bPersonal)
		{
			FileInfo pFile = new FileInfo(sFileName);
			Mate = eMate;
			FileName = pFile.FullName;
			DisplayName = sDisplayName;
			Personal = bPersonal;
			FileExtension = pFile.Extension;
			FileSize = pFile.Length;
			LastModified = pFile.LastWriteTime;
		}

		public AttachmentMate Mate { get; private set; }
		public string FileName { get; private set; }
		public string DisplayName { get; private set; }
		public bool Personal { get; private set; }
		public string FileExtension { get; private set; }
		public long FileSize { get; private set; }
		public DateTime LastModified { get; private set; }

		// "TXT File"
		public string FileType
		{
			get { return FileExtension.TrimStart('.').ToUpperInvariant() + " File"; }
		}

		// "12 KB", rounded up
		public string FileSizeDisplay
		{
			get { return ((FileSize + 1023) / 1024) + " KB"; }
		}
	}

	public class SupplementalFileManager
	{
		private readonly ActFramework m_pActFW;

		internal SupplementalFileManager(ActFramework pActFW)
		{
			m_pActFW = pActFW;
		}

		public Attachment CreateAttachment(AttachmentMate eMate, string sFileName, string sDisplayName, bool bPersonal)
		{
			return new Attachment(eMate, sFileName, sDisplayName, bPersonal);
		}

		// Detaches the attachment from the activity that holds it (pActivity, or any when null).
		public void DeleteAttachment(Attachment pAttachment, Activity pActivity)
		{
			foreach (Activity pHolder in pActivity != null ? new[] { pActivity } : m_pActFW.Activities.GetActivities())
			{
				if (pAttachment != null && pHolder.Attachment == pAttachment)
				{
					pHolder.Attachment = null;
				}
			}
		}
	}
}
