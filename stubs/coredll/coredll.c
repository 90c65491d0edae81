/* Stand-in for the Windows Mobile device's coredll.dll: the functions the program calls that have no fallback of
   their own, each answering success. This machine has no device sound or vibrator to drive. AlphaBlend stays out,
   so that the tab bar's own fallback draws. Built by src/fim.csproj into libcoredll.so beside fim.exe. */

/* BOOL PlaySound(LPCWSTR pszSound, HMODULE hmod, DWORD fdwSound) */
int PlaySound(const void *sound, void *module, unsigned int flags)
{
	return 1;
}

/* BOOL NLedSetDevice(UINT nDeviceId, void *pInput): sets an LED, or the vibrator. */
int NLedSetDevice(unsigned int device, void *input)
{
	return 1;
}
