/* Stand-in for the game executable that the launcher starts: writes log lines to the --log_file it is given
 * (or stdout), stays up GAMMA_STUB_SECONDS seconds (default 3), and exits with GAMMA_STUB_EXIT (default 0). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
int main(int argc, char **argv) {
    FILE *log = stdout;
    for (int i = 1; i < argc; i++) if (strncmp(argv[i], "--log_file=", 11) == 0) { FILE *f = fopen(argv[i] + 11, "a"); if (f) log = f; }
    const char *gpu = getenv("GAMMA_GPU"), *wait = getenv("GAMMA_STUB_SECONDS"), *code = getenv("GAMMA_STUB_EXIT");
    fprintf(log, "[2026-01-01 00:00:00.000] [gpu] DXGI adapter: NVIDIA Stand-in GPU (vendor 0x10de, device 0x2484)\n");
    fprintf(log, "[2026-01-01 00:00:00.001] [gpu] GAMMA GPU requested=%s active=%s fallback=0\n", gpu ? gpu : "discrete", gpu ? gpu : "discrete");
    fprintf(log, "[2026-01-01 00:00:00.002] [core] [info] stand-in game started with %d arguments\n", argc - 1);
    fflush(log); printf("stand-in console line\n"); fflush(stdout);
    sleep(wait ? atoi(wait) : 3);
    fprintf(log, "[2026-01-01 00:00:03.000] [core] [info] stand-in game exiting\n"); fflush(log);
    return code ? atoi(code) : 0;
}
