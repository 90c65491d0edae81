using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Valnerel.Types;

namespace Valnerel
{
	/// <summary>
	/// The program's side of the Today-screen item: it keeps what the item shows in the registry
	/// key HKCU\Software\valnerel.mobi\fim\plugin. Values: "owner" and "online" (friends online),
	/// "pages" and "page0".."pageN-1", one page "Name: status" per friend with a status.
	/// </summary>
	public class plugin
	{
		private const string regKey = "Software\\valnerel.mobi\\fim\\plugin";

		public List<FriendInformation> statusList = new List<FriendInformation>();

		public void addFriend(FriendInformation f) {
			statusList.Add(f);
		}

		public void updatePages() {
			RegistryKey reg = Registry.CurrentUser.CreateSubKey(regKey);
			foreach (string name in reg.GetValueNames())
				if (name.StartsWith("page"))
					reg.DeleteValue(name);
			for (int i = 0; i < statusList.Count; i++)
				reg.SetValue("page" + i, statusList[i].Name + ": " + statusList[i].StatusText, RegistryValueKind.String);
			reg.SetValue("pages", statusList.Count, RegistryValueKind.DWord);
			reg.Close();
		}

		public void setOnline(OwnerInformation owner, int online) {
			RegistryKey reg = Registry.CurrentUser.CreateSubKey(regKey);
			reg.SetValue("owner", owner.Name, RegistryValueKind.String);
			reg.SetValue("online", online, RegistryValueKind.DWord);
			reg.Close();
		}
	}
}
