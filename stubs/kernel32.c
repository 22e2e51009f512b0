/* Stand-in for Windows kernel32 (private profile .ini calls) under Mono: reads and writes the ini file for real. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
typedef uint16_t wch;
static void narrow(const wch *w, char *out, size_t n) { size_t i = 0; while (w && w[i] && i + 1 < n) { out[i] = (char)w[i]; i++; } out[i] = 0; }
static char *slurp(const char *file) {
    FILE *f = fopen(file, "rb"); if (!f) return calloc(1, 1);
    fseek(f, 0, SEEK_END); long n = ftell(f); fseek(f, 0, SEEK_SET);
    char *s = calloc(1, n + 1); if (fread(s, 1, n, f) != (size_t)n) s[0] = 0; fclose(f); return s;
}
/* Finds "key=" inside [section]; returns the line start or NULL, and sets *end to where the section ends. */
static char *find(char *s, const char *sec, const char *key, char **end) {
    char head[300]; snprintf(head, sizeof head, "[%s]", sec);
    int in = 0; *end = NULL;
    for (char *line = s; *line; ) {
        char *next = strchr(line, '\n'); next = next ? next + 1 : line + strlen(line);
        if (*line == '[') { if (in) { *end = line; return NULL; } in = strncasecmp(line, head, strlen(head)) == 0; if (in) *end = next; }
        else if (in) { size_t k = strlen(key); if (strncasecmp(line, key, k) == 0 && line[k] == '=') return line; *end = next; }
        line = next;
    }
    return NULL;
}
unsigned GetPrivateProfileIntW(const wch *section, const wch *name, int def, const wch *file) {
    char sec[256], key[256], path[4096], *end; narrow(section, sec, 256); narrow(name, key, 256); narrow(file, path, 4096);
    char *s = slurp(path), *line = find(s, sec, key, &end);
    unsigned v = line ? (unsigned)strtol(line + strlen(key) + 1, NULL, 10) : (unsigned)def;
    free(s); return v;
}
int WritePrivateProfileStringW(const wch *section, const wch *name, const wch *val, const wch *file) {
    char sec[256], key[256], value[1024], path[4096], *end; narrow(section, sec, 256); narrow(name, key, 256); narrow(val, value, 1024); narrow(file, path, 4096);
    char *s = slurp(path), *line = find(s, sec, key, &end);
    FILE *f = fopen(path, "wb"); if (!f) { free(s); return 0; }
    if (line) { char *next = strchr(line, '\n'); fwrite(s, 1, line - s, f); fprintf(f, "%s=%s\r\n", key, value); if (next) fputs(next + 1, f); }
    else if (end) { fwrite(s, 1, end - s, f); if (end > s && end[-1] != '\n') fputs("\r\n", f); fprintf(f, "%s=%s\r\n", key, value); fputs(end, f); }
    else { fputs(s, f); if (*s && s[strlen(s) - 1] != '\n') fputs("\r\n", f); fprintf(f, "[%s]\r\n%s=%s\r\n", sec, key, value); }
    fclose(f); free(s); return 1;
}
