/* Stand-in for Total Commander, which doesn't run on Linux. The build puts it at
   totalcmd/TOTALCMD64.EXE; the window calls of win32.c find it by that name. It prints its pid and
   arguments, waits until it is asked to close (SIGTERM, what WM_CLOSE becomes there) and exits 0. */
#include <signal.h>
#include <stdio.h>
#include <unistd.h>

static volatile sig_atomic_t closing;

static void on_close(int signal) { closing = 1; }

int main(int argc, char **argv)
{
	signal(SIGTERM, on_close);
	printf("Total Commander stand-in, pid %d, started:", (int)getpid());
	for (int i = 0; i < argc; i++) printf(" %s", argv[i]);
	printf("\n");
	fflush(stdout);
	while (!closing) pause();
	printf("Total Commander stand-in, pid %d, closes\n", (int)getpid());
	return 0;
}
