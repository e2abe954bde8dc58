using System;
using System.IO;
using System.Windows.Forms;
using PostTimeAppLib.Controls;

namespace PostTimeAppLib.Database
{
	/// <summary>
	/// This class allows a database backup to use named copies of the database.
	/// </summary>
	public class Backup
	{
		private Exception _LastException;
		private IWin32Window _Parent;
		private DialogResult _Result;

		public Backup(IWin32Window parent)
		{
			this._Parent = parent;
		}

		public Exception LastException
		{
			get
			{
				return this._LastException;
			}
		}

		public DialogResult Result
		{
			get
			{
				return this._Result;
			}
		}

		public string Run(string title, string database)
		{
			_LastException = null;

			// Generate a backup filename using database's file name and current date
			string today = String.Format("{0:yyyy-MM-dd}", DateTime.Today);
			string backupName = Path.GetFileName(database) + "_" + today;
			string backupFile = backupName + ".sdf";
			int i = 0;
			// Adds "_1", "_2"... until a free name appears in the database's folder, stopping
			// after 10000 tries even if the name is still taken.
			while (File.Exists(Path.GetDirectoryName(database) + "\\" + backupFile) && i < 10000)
			{
				i++;
				backupFile = backupName + "_" + i.ToString() + ".sdf";
			}

			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Title = title;
			dialog.InitialDirectory = Path.GetDirectoryName(database);
			dialog.Filter = "CE data|*.sdf|All Files (*.*)|*.*";
			dialog.DefaultExt = "sdf";
			dialog.FileName = backupFile;
			dialog.OverwritePrompt = true;
			using (new DialogCenteringService(_Parent)) // Activates dialog centering; disposes itself on leaving using scope
			{
				this._Result = dialog.ShowDialog();
			}
			if (this._Result == DialogResult.OK)
			{
				try
				{
					// The database itself is never a backup's target, since it would be deleted
					// before the copy.
					if (Path.GetFullPath(dialog.FileName).Equals(Path.GetFullPath(database), StringComparison.OrdinalIgnoreCase))
					{
						throw new IOException("The backup cannot replace the database itself: " + database);
					}
					// The user already agreed to overwrite through OverwritePrompt, and File.Copy
					// will not replace an existing file.
					if (File.Exists(dialog.FileName))
					{
						File.Delete(dialog.FileName);
					}
					File.Copy(database, dialog.FileName);
					return dialog.FileName;
				}
				catch (Exception e)
				{
					_LastException = e;
				}
			}
			// Empty is returned both on cancel and on a failed copy; Result and LastException tell
			// the two apart.
			return String.Empty;
		}
	}
}
