using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace PostTimeAppLib.Controls
{
	/// <summary>
	/// Moves the next modal dialog that opens on this thread so that it stands centred over the
	/// owner's window. Dispose ends the service, whether or not a dialog was moved.
	/// </summary>
	public class DialogCenteringService : IDisposable
	{
		private IWin32Window _Owner;
		private ArrayList _FormsBefore;

		public DialogCenteringService(IWin32Window owner)
		{
			this._Owner = owner;
			this._FormsBefore = new ArrayList(Application.OpenForms);
			Application.Idle += this.OnIdle;
		}

		// The dialog's window is a Form of its own, so it is looked for once the thread goes idle
		// in the dialog's message loop.
		private void OnIdle(object sender, EventArgs e)
		{
			foreach (Form form in Application.OpenForms)
			{
				if (form.Modal && !this._FormsBefore.Contains(form))
				{
					Application.Idle -= this.OnIdle;
					Rectangle owner = Control.FromHandle(this._Owner.Handle).TopLevelControl.Bounds;
					form.Location = new Point(owner.Left + (owner.Width - form.Width) / 2, owner.Top + (owner.Height - form.Height) / 2);
					return;
				}
			}
		}

		public void Dispose()
		{
			Application.Idle -= this.OnIdle;
		}
	}
}
