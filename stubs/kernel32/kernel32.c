/*
 * Stand-in for the two Windows kernel32 INI functions that 001 and 002 declare with
 * [DllImport("kernel32")]: GetPrivateProfileString and WritePrivateProfileString. Windows is a
 * host that cannot be had here; the build compiles this file into build/bin/libkernel32.so, where
 * Mono finds it. Both work on real INI files as Windows does: section and key names compare
 * without case and without surrounding blanks, backslashes in the path are folder separators.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* The text between the first and last non-blank of s[0..n), as start and length. */
static const char *trim(const char *s, size_t n, size_t *len)
{
    while (n > 0 && isspace((unsigned char)*s)) { s++; n--; }
    while (n > 0 && isspace((unsigned char)s[n - 1])) n--;
    *len = n;
    return s;
}

static int same_name(const char *s, size_t n, const char *name)
{
    size_t a, b;
    const char *x = trim(s, n, &a), *y = trim(name, strlen(name), &b);
    return a == b && strncasecmp(x, y, a) == 0;
}

/* The name of a "[name]" line, or NULL when the line is no section header. */
static const char *section_of(const char *line, size_t *len)
{
    const char *s = trim(line, strlen(line), len), *end;
    if (*len == 0 || *s != '[' || (end = memchr(s, ']', *len)) == NULL)
        return NULL;
    *len = end - s - 1;
    return s + 1;
}

static char *read_all(const char *path, size_t *size)
{
    char *local = unix_path(path), *data = NULL;
    FILE *f = fopen(local, "rb");
    free(local);
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(*size + 1);
    *size = fread(data, 1, *size, f);
    data[*size] = 0;
    fclose(f);
    return data;
}

/* Splits data into its lines in place, without their line ends. */
static char **split_lines(char *data, int *count)
{
    char **lines = malloc(sizeof(char *) * (strlen(data) + 1)), *p = data;
    *count = 0;
    while (*p) {
        char *end = strchr(p, '\n');
        lines[(*count)++] = p;
        if (end == NULL)
            break;
        *end = 0;
        if (end > p && end[-1] == '\r')
            end[-1] = 0;
        p = end + 1;
    }
    return lines;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    size_t fsize, n;
    char *data = read_all(filePath, &fsize), **lines;
    const char *value = def ? def : "", *name;
    int count, i, in_section = 0;

    if (data != NULL) {
        lines = split_lines(data, &count);
        for (i = 0; i < count; i++) {
            char *eq;
            if ((name = section_of(lines[i], &n)) != NULL) {
                in_section = same_name(name, n, section);
                continue;
            }
            if (in_section && (eq = strchr(lines[i], '=')) != NULL
                && same_name(lines[i], eq - lines[i], key)) {
                value = trim(eq + 1, strlen(eq + 1), &n);
                ((char *)value)[n] = 0;
                break;
            }
        }
    }
    n = 0;
    if (size > 0) {
        n = strlen(value);
        if (n > (size_t)size - 1)
            n = size - 1;
        memcpy(retVal, value, n);
        retVal[n] = 0;
    }
    if (data != NULL) {
        free(lines);
        free(data);
    }
    return (int)n;
}

static int serial;

int WritePrivateProfileString(const char *section, const char *key, const char *val,
                              const char *filePath)
{
    size_t fsize = 0, n;
    char *data = read_all(filePath, &fsize), **lines = NULL, *local, *tmp;
    int count = 0, i, in_section = 0, section_end = -1, key_line = -1;
    const char *name;
    FILE *f;

    if (data != NULL)
        lines = split_lines(data, &count);
    for (i = 0; i < count && key_line < 0; i++) {
        char *eq;
        if ((name = section_of(lines[i], &n)) != NULL) {
            in_section = same_name(name, n, section);
            continue;
        }
        if (!in_section)
            continue;
        if (lines[i][0] != 0)
            section_end = i;
        if ((eq = strchr(lines[i], '=')) != NULL && same_name(lines[i], eq - lines[i], key))
            key_line = i;
    }
    /* The header itself ends a section that holds no line yet. */
    if (section_end < 0)
        for (i = 0; i < count; i++)
            if ((name = section_of(lines[i], &n)) != NULL && same_name(name, n, section))
                section_end = i;

    /* Written beside the file, under a name of this call's own, and renamed over it, so that a
       reader sees the old file or the new one, never a half-written one. */
    local = unix_path(filePath);
    tmp = malloc(strlen(local) + 32);
    sprintf(tmp, "%s.%d.%d", local, (int)getpid(), __sync_fetch_and_add(&serial, 1));
    f = fopen(tmp, "wb");
    if (f == NULL) {
        free(tmp);
        free(local);
        free(lines);
        free(data);
        return 0;
    }
    for (i = 0; i < count; i++) {
        if (i == key_line) {
            name = trim(lines[i], strchr(lines[i], '=') - lines[i], &n);
            fprintf(f, "%.*s=%s\r\n", (int)n, name, val);
            continue;
        }
        fprintf(f, "%s\r\n", lines[i]);
        if (i == section_end && key_line < 0)
            fprintf(f, "%s=%s\r\n", key, val);
    }
    if (section_end < 0) {
        name = trim(section, strlen(section), &n);
        fprintf(f, "[%.*s]\r\n%s=%s\r\n", (int)n, name, key, val);
    }
    fclose(f);
    rename(tmp, local);
    free(tmp);
    free(local);
    free(lines);
    free(data);
    return 1;
}
