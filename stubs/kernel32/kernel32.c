/*
 * Stand-in for the Windows profile API that IniFileHandling calls through DllImport("kernel32"):
 * GetPrivateProfileString and WritePrivateProfileString on plain INI files ([section] and
 * key=value lines). Section and key names match without regard to case, as on Windows. Paths may
 * use backslashes as separators. Built as libkernel32.so beside CalvoTor.exe, where Mono finds it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy; *p; p++)
        if (*p == '\\')
            *p = '/';
    return copy;
}

static char *trim(char *text)
{
    while (isspace((unsigned char)*text))
        text++;
    char *end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

/* the section name of a "[name]" line, or NULL */
static char *section_of(char *line)
{
    char *text = trim(line);
    size_t length = strlen(text);
    if (length < 2 || text[0] != '[' || text[length - 1] != ']')
        return NULL;
    text[length - 1] = '\0';
    return trim(text + 1);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *result, int size, const char *fileName)
{
    const char *value = def ? def : "";
    char line[4096], found[4096];
    char *path = unix_path(fileName);
    FILE *file = fopen(path, "r");
    free(path);
    if (file) {
        int inSection = 0;
        while (fgets(line, sizeof line, file)) {
            char buffer[4096];
            strcpy(buffer, line);
            char *name = section_of(buffer);
            if (name) {
                inSection = strcasecmp(name, section) == 0;
                continue;
            }
            char *equals = strchr(line, '=');
            if (!inSection || !equals)
                continue;
            *equals = '\0';
            if (strcasecmp(trim(line), key) == 0) {
                strcpy(found, trim(equals + 1));
                value = found;
                break;
            }
        }
        fclose(file);
    }
    if (size <= 0)
        return 0;
    int length = (int)strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(result, value, length);
    result[length] = '\0';
    return length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *fileName)
{
    char *path = unix_path(fileName);
    char line[4096], buffer[4096];
    size_t capacity = 4096, used = 0;
    char *out = malloc(capacity);
    int inSection = 0, sectionSeen = 0, written = 0;
    FILE *file = fopen(path, "r");

#define APPEND(text) do { size_t n = strlen(text); \
        while (used + n + 1 > capacity) out = realloc(out, capacity *= 2); \
        memcpy(out + used, text, n); used += n; out[used] = '\0'; } while (0)

    if (file) {
        while (fgets(line, sizeof line, file)) {
            if (line[0] && line[strlen(line) - 1] != '\n')
                strcat(line, "\n");
            strcpy(buffer, line);
            char *name = section_of(buffer);
            if (name) {
                if (inSection && !written) {
                    snprintf(buffer, sizeof buffer, "%s=%s\n", key, value);
                    APPEND(buffer);
                    written = 1;
                }
                inSection = strcasecmp(name, section) == 0;
                sectionSeen |= inSection;
                APPEND(line);
                continue;
            }
            strcpy(buffer, line);
            char *equals = strchr(buffer, '=');
            if (inSection && equals && !written) {
                *equals = '\0';
                if (strcasecmp(trim(buffer), key) == 0) {
                    snprintf(buffer, sizeof buffer, "%s=%s\n", key, value);
                    APPEND(buffer);
                    written = 1;
                    continue;
                }
            }
            APPEND(line);
        }
        fclose(file);
    }
    if (!written) {
        if (!sectionSeen) {
            snprintf(buffer, sizeof buffer, "[%s]\n", section);
            APPEND(buffer);
        }
        snprintf(buffer, sizeof buffer, "%s=%s\n", key, value);
        APPEND(buffer);
    }
    file = fopen(path, "w");
    free(path);
    if (!file) {
        free(out);
        return 0;
    }
    fputs(out, file);
    fclose(file);
    free(out);
    return 1;
}
