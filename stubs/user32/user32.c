/* Stand-in for Windows' User32.dll (FindWindow, PostMessage), built as libUser32.so beside
   BriveNo.exe: there are no windows here, so each call is printed to stderr. */
#include <stdio.h>
#include <stdint.h>

int32_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
	fprintf(stderr, "FindWindow(%s, %s)\n", lpClassName ? lpClassName : "(null)", lpWindowName ? lpWindowName : "(null)");
	return 1;
}

int32_t PostMessage(int32_t hWnd, int32_t Msg, int32_t wParam, int32_t lParam)
{
	fprintf(stderr, "PostMessage(%d, %d, %d, %d)\n", hWnd, Msg, wParam, lParam);
	return 1;
}
