/*
 * Opens a window with an output panel and a backup button. When the window first shows, it creates
 * a fresh database at the path given as the first argument, or upgrades the existing one, and
 * writes the outcome to the panel. The button runs a backup dialog owned by the window and reports
 * the copy, a cancel, or the failure.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PostTimeAppLib.Controls;
using PostTimeAppLib.Database;

namespace PostTimeAppLib.Example
{
	/// <summary>
	/// Example FILE: makes FILE with the current design when it doesn't exist, otherwise upgrades it
	/// to the current design; the "Back up..." button copies it to a named backup.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			// With no argument, args[0] throws IndexOutOfRangeException before any window appears.
			string file = Path.GetFullPath(args[0]);
			Form form = new Form();
			form.Text = "Back end example";
			form.Size = new Size(640, 480);
			OutputPanel panel = new OutputPanel();
			panel.Dock = DockStyle.Fill;
			Button backupButton = new Button();
			backupButton.Text = "Back up...";
			backupButton.Dock = DockStyle.Bottom;
			form.Controls.Add(panel);
			form.Controls.Add(backupButton);

			form.Shown += delegate
			{
				bool done;
				Exception failure;
				if (!File.Exists(file))
				{
					DatabaseActions31 actions = new DatabaseActions31(panel);
					DatabaseActions31.BuildInfo info = new DatabaseActions31.BuildInfo();
					info.Version = 3;
					info.Release = 1;
					info.Build = "example";
					// The && means CreateTables runs only after CreateDatabase succeeds; the tests
					// pass true here to keep existing race and ticket rows.
					done = actions.CreateDatabase(file) && actions.CreateTables(file, info, false);
					// LocalDbi holds the exception from whichever of the two steps failed.
					failure = actions.LocalDbi.LastException;
				}
				else
				{
					// These values match the BuildInfo above, so both paths leave the file at
					// version 3, release 1, build "example".
					DbMigration migration = new DbMigration(panel, 3, 1, "example");
					done = migration.Upgrade(file);
					failure = migration.LastException;
				}
				if (done)
				{
					panel.AppendLine("Database ready: " + file);
				}
				else
				{
					// A null failure adds no parenthesised reason.
					panel.AppendLine("Database failed: " + file + (failure == null ? "" : " (" + failure.Message + ")"));
				}
			};

			backupButton.Click += delegate
			{
				Backup backup = new Backup(form);
				string copy = backup.Run("Back up " + Path.GetFileName(file), file);
				// An empty copy with Result OK means the copy itself failed, and LastException
				// holds why.
				if (copy.Length > 0)
				{
					panel.AppendLine("Backed up to " + copy);
				}
				else if (backup.Result != DialogResult.OK)
				{
					panel.AppendLine("Backup cancelled.");
				}
				else
				{
					panel.AppendLine("Backup failed: " + backup.LastException.Message);
				}
			};

			// Blocks until the window closes; both handlers run on this UI thread.
			Application.Run(form);
		}
	}
}
