using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PostTimeAppLib.Database.Tests
{
	public class BackupTests : IDisposable
	{
		private string _Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string _Database;
		private Form _Parent = new Form();

		public BackupTests()
		{
			Directory.CreateDirectory(this._Folder);
			this._Database = Path.Combine(this._Folder, "race.sdf");
			File.WriteAllBytes(this._Database, new byte[] { 1, 2, 3, 4 });
			// Away from the screen's centre, where the dialog opens.
			this._Parent.StartPosition = FormStartPosition.Manual;
			this._Parent.Bounds = new Rectangle(10, 20, 900, 700);
			this._Parent.Show();
		}

		public void Dispose()
		{
			this._Parent.Dispose();
			Directory.Delete(this._Folder, true);
		}

		private Point Centred(Size size)
		{
			return new Point(this._Parent.Left + (this._Parent.Width - size.Width) / 2, this._Parent.Top + (this._Parent.Height - size.Height) / 2);
		}

		// Runs the backup and presses the dialog's named button from a timer, once the dialog
		// stands centred over the parent or after five seconds, having typed name first when one
		// is given; an overwrite prompt that follows is answered OK. dialog is where it stood then.
		private string Run(Backup backup, string database, string button, out Rectangle dialog, string name = null)
		{
			Rectangle seen = Rectangle.Empty;
			int ticks = 0;
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
				if (form != null && seen.IsEmpty && (form.Location == this.Centred(form.Size) || ++ticks == 50))
				{
					seen = form.Bounds;
					if (name != null)
					{
						// The file name box, which holds the offered name.
						form.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".sdf")).Text = name;
					}
					// Pressed after this tick, so that the timer goes on ticking for a prompt.
					form.BeginInvoke(new MethodInvoker(form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick));
				}
				else if (form != null && !seen.IsEmpty)
				{
					Button ok = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "OK");
					if (ok != null)
					{
						ok.PerformClick();
					}
				}
			};
			timer.Start();
			string copy = backup.Run("Back up", database);
			timer.Dispose();
			dialog = seen;
			return copy;
		}

		[Fact]
		public void Run_CopiesTheDatabaseToANameChosenInADialogCentredOverTheParent()
		{
			// The day's name is taken, so the next free one is offered.
			string today = this._Database + "_" + DateTime.Today.ToString("yyyy-MM-dd");
			File.WriteAllText(today + ".sdf", "an earlier copy");
			Backup backup = new Backup(this._Parent);
			Rectangle dialog;

			string copy = Run(backup, this._Database, "Save", out dialog);

			Assert.Equal(today + "_1.sdf", copy);
			Assert.Equal(DialogResult.OK, backup.Result);
			Assert.Equal(File.ReadAllBytes(this._Database), File.ReadAllBytes(copy));
			Assert.Equal(this.Centred(dialog.Size), dialog.Location);
		}

		[Fact]
		public void Run_GivesEmptyWhenCancelledOrWhenTheCopyFails()
		{
			Backup backup = new Backup(this._Parent);
			Rectangle dialog;

			Assert.Equal(String.Empty, Run(backup, this._Database, "Cancel", out dialog));
			Assert.Equal(DialogResult.Cancel, backup.Result);
			Assert.Null(backup.LastException);

			Assert.Equal(String.Empty, Run(backup, Path.Combine(this._Folder, "missing.sdf"), "Save", out dialog));
			Assert.Equal(DialogResult.OK, backup.Result);
			Assert.IsType<FileNotFoundException>(backup.LastException);

			// Choosing the database itself and agreeing to overwrite it leaves it as it was.
			Assert.Equal(String.Empty, Run(backup, this._Database, "Save", out dialog, "race.sdf"));
			Assert.Equal(DialogResult.OK, backup.Result);
			Assert.IsType<IOException>(backup.LastException);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(this._Database));
		}
	}
}
