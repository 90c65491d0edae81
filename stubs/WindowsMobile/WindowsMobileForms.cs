// Stand-in for the Windows Mobile SDK's Microsoft.WindowsMobile.Forms dialogs: picking a picture (a desktop file
// dialog here) and choosing one of the stored contacts (a small list).
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;

namespace Microsoft.WindowsMobile.Forms
{
    public class SelectPictureDialog
    {
        /// <summary>File patterns separated by ';', such as "*.jpg;*.gif"; callers append more.</summary>
        public string Filter { get; set; } = "*.jpg;*.jpeg;*.gif;*.png;*.bmp";

        public string FileName { get; private set; }

        public DialogResult ShowDialog()
        {
            using (var dialog = new OpenFileDialog { Filter = "Pictures|" + Filter.Trim(';') })
            {
                DialogResult result = dialog.ShowDialog();
                FileName = dialog.FileName;
                return result;
            }
        }
    }

    public class ChooseContactDialog
    {
        public Contact SelectedContact { get; private set; }

        public DialogResult ShowDialog()
        {
            var list = new ListBox { Dock = DockStyle.Fill };
            if (Directory.Exists(ContactFolder.Folder))
                foreach (string file in Directory.GetFiles(ContactFolder.Folder, "*.txt"))
                    list.Items.Add(Contact.Load(file));
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            using (var form = new Form { Text = "Choose Contact", AcceptButton = ok })
            {
                form.Controls.Add(list);
                form.Controls.Add(ok);
                list.DoubleClick += delegate { form.DialogResult = DialogResult.OK; };
                DialogResult result = form.ShowDialog();
                SelectedContact = list.SelectedItem as Contact;
                return result == DialogResult.OK && SelectedContact != null ? DialogResult.OK : DialogResult.Cancel;
            }
        }
    }
}
