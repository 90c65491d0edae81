/* Stand-in for the Windows Mobile device's aygshell.dll: the shell notification calls, each answering success
   (ERROR_SUCCESS). This machine has no device shell to show the bubble. Built by src/fim.csproj into
   libaygshell.so beside fim.exe. */

/* LRESULT SHNotificationAdd(SHNOTIFICATIONDATA *pndAdd) */
int SHNotificationAdd(void *data)
{
	return 0;
}

/* LRESULT SHNotificationUpdate(DWORD grnumUpdateMask, SHNOTIFICATIONDATA *pndNew) */
int SHNotificationUpdate(unsigned int mask, void *data)
{
	return 0;
}

/* LRESULT SHNotificationRemove(const CLSID *pclsid, DWORD dwID) */
int SHNotificationRemove(const void *clsid, unsigned int id)
{
	return 0;
}
