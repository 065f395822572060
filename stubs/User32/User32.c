/* Stand-in for Windows' window manager (User32.dll): there are no windows to show here,
   so both calls do nothing and answer FALSE. Built to libUser32.so beside Efferre-Start.exe. */

int ShowWindowAsync(void *hWnd, int nCmdShow)
{
	return 0;
}

int SetForegroundWindow(void *hWnd)
{
	return 0;
}
