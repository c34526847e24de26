/*
 * Stand-in for the one Windows API call this program makes, kernel32's GetPrivateProfileString,
 * for hosts that have no kernel32. It is built into libkernel32.so, which Mono loads for
 * [DllImport("kernel32")]. It reads the INI file itself: section and key names are compared
 * ignoring case, and white space around them and around the value is dropped.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Copies the key's value, or the default when there is none, cut to size - 1 characters and
 * ended with a NUL. Returns the number of characters copied. */
unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *buffer, unsigned int size, const char *file)
{
    char line[4096];
    const char *value = def ? def : "";
    char found[4096];
    int inSection = 0;
    size_t length;
    FILE *f = fopen(file, "r");

    if (f != NULL)
    {
        while (fgets(line, sizeof line, f) != NULL)
        {
            char *text = trim(line);
            char *sep;
            if (*text == '[')
            {
                sep = strchr(text, ']');
                if (sep != NULL)
                    *sep = '\0';
                inSection = strcasecmp(trim(text + 1), section) == 0;
            }
            else if (inSection && (sep = strchr(text, '=')) != NULL)
            {
                *sep = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    value = strcpy(found, trim(sep + 1));
                    break;
                }
            }
        }
        fclose(f);
    }
    if (size == 0)
        return 0;
    length = strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    return (unsigned int)length;
}
