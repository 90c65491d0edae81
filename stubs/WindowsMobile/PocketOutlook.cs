// Stand-in for the Windows Mobile SDK's Microsoft.WindowsMobile.PocketOutlook: the contacts, kept as files in the
// folder "Contacts" of the user's home, one text file per contact (FileAs, then its picture's file name) with its
// picture copied beside it.
using System;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class OutlookSession
    {
        public ContactFolder Contacts { get { return new ContactFolder(); } }
    }

    public class ContactFolder
    {
        internal static readonly string Folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts");

        public ContactCollection Items { get { return new ContactCollection(); } }
    }

    public class ContactCollection
    {
        /// <summary>Stores the contact in a new file of the folder.</summary>
        public void Add(Contact contact)
        {
            Directory.CreateDirectory(ContactFolder.Folder);
            int n = 1;
            while (File.Exists(Path.Combine(ContactFolder.Folder, n + ".txt")))
                n++;
            contact.file = Path.Combine(ContactFolder.Folder, n + ".txt");
            contact.Update();
        }
    }

    public class Contact
    {
        internal string file;
        private string picture;

        public string FileAs { get; set; }

        public void SetPicture(string path)
        {
            picture = path;
        }

        /// <summary>Writes the contact to its file and copies a newly set picture beside it.</summary>
        public void Update()
        {
            string stored = null;
            if (picture != null)
            {
                stored = Path.ChangeExtension(file, Path.GetExtension(picture));
                if (Path.GetFullPath(picture) != Path.GetFullPath(stored))
                    File.Copy(picture, stored, true);
            }
            File.WriteAllLines(file, new[] { FileAs ?? "", stored == null ? "" : Path.GetFileName(stored) });
        }

        internal static Contact Load(string file)
        {
            string[] lines = File.ReadAllLines(file);
            var c = new Contact { file = file, FileAs = lines[0] };
            if (lines.Length > 1 && lines[1] != "")
                c.picture = Path.Combine(ContactFolder.Folder, lines[1]);
            return c;
        }

        public override string ToString()
        {
            return FileAs;
        }
    }
}
