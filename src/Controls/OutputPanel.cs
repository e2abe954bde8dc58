using System;
using System.Windows.Forms;

namespace PostTimeAppLib.Controls
{
	/// <summary>
	/// A read-only, multi-line text box that shows every appended line in order.
	/// </summary>
	public class OutputPanel : TextBox
	{
		public OutputPanel()
		{
			this.Multiline = true;
			this.ReadOnly = true;
			this.ScrollBars = ScrollBars.Vertical;
		}

		public void AppendLine(string line)
		{
			this.AppendText(line + Environment.NewLine);
		}
	}
}
