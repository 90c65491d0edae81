/*
 * Builds the birthday dialog in code: a prompt, three NumericUpDown boxes placed through add, and
 * an OK button that closes the form with DialogResult.OK; callers read the public boxes
 * afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Valnerel
{
	/// <summary>
	/// Asks for the user's birthday when the service wants it at sign-in; OK closes it.
	/// </summary>
	public class bdForm : Form
	{
		public NumericUpDown birthDay = new NumericUpDown();
		public NumericUpDown birthMonth = new NumericUpDown();
		public NumericUpDown birthYear = new NumericUpDown();

		public bdForm() {
			this.Text = "Birthday";
			Label l = new Label();
			l.Text = "Please enter your birthday (day, month, year):";
			l.SetBounds(5, 5, 230, 30);
			this.Controls.Add(l);
			add(birthDay, 1, 31, 1, 5);
			add(birthMonth, 1, 12, 1, 65);
			add(birthYear, 1900, DateTime.Now.Year, 1980, 125);
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(5, 75, 80, 25);
			this.Controls.Add(ok);
			this.AcceptButton = ok;
			this.ClientSize = new Size(240, 110);
		}

		private void add(NumericUpDown n, int min, int max, int value, int left) {
			n.Minimum = min;
			n.Maximum = max;
			// Value is set after the range because NumericUpDown throws for a value outside it;
			// 1980 would not fit the default range of 0 to 100.
			n.Value = value;
			n.SetBounds(left, 40, 55, 25);
			this.Controls.Add(n);
		}
	}
}
