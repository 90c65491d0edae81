using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Valnerel
{
	/// <summary>
	/// The About box: the program's name and version, and the link to its site, which opens through
	/// the main form in Tag (its valnerelMobi()).
	/// </summary>
	public class aboutFrm : Form
	{
		public aboutFrm() {
			this.Text = "About";
			Label name = new Label();
			name.Text = "fim";
			name.Font = new Font(this.Font.Name, 14, FontStyle.Bold);
			name.SetBounds(5, 5, 230, 30);
			Label version = new Label();
			version.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
			version.SetBounds(5, 40, 230, 20);
			LinkLabel link = new LinkLabel();
			link.Text = "Valnerel.Mobi";
			link.SetBounds(5, 65, 230, 20);
			link.Click += new EventHandler(link_Click);
			this.Controls.Add(name);
			this.Controls.Add(version);
			this.Controls.Add(link);
			this.ClientSize = new Size(240, 95);
		}

		private void link_Click(object sender, EventArgs e) {
			Tag.GetType().GetMethod("valnerelMobi").Invoke(Tag, null);
		}
	}
}
