/* Stand-in for Windows' user32.dll, which holds the progress bar's window: PostMessage only,
   printing each message as one line on standard output. */
#include <stdint.h>
#include <stdio.h>

intptr_t PostMessage(intptr_t hWnd, unsigned int Msg, intptr_t wParam, intptr_t lParam)
{
	printf("PostMessage %ld %u %ld %ld\n", (long)hWnd, Msg, (long)wParam, (long)lParam);
	fflush(stdout);
	return 1;
}
