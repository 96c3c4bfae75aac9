/* Stand-in for the Windows API kernel32 (IniFile's DllImport), built into libkernel32.so
   beside lanveNix.exe. Only GetPrivateProfileString is called by a job: it reads KEY of
   [SECTION] from an INI file, section and key case-insensitive, the value trimmed, DEF where
   either is absent; it copies at most SIZE-1 characters and returns how many it copied. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return s;
}

static int copyOut(const char *value, char *retVal, int size)
{
    int len = (int)strlen(value);
    if (size <= 0)
    {
        return 0;
    }
    if (len > size - 1)
    {
        len = size - 1;
    }
    memcpy(retVal, value, len);
    retVal[len] = '\0';
    return len;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    char path[4096], line[4096], defCopy[4096];
    char *p, *eq;
    int inSection = 0;
    FILE *f;
    snprintf(path, sizeof(path), "%s", filePath ? filePath : "");
    for (p = path; *p; p++)
    {
        if (*p == '\\')
        {
            *p = '/';
        }
    }
    f = fopen(path, "r");
    if (f != NULL && section != NULL && key != NULL)
    {
        while (fgets(line, sizeof(line), f) != NULL)
        {
            p = trim(line);
            if (*p == '[')
            {
                eq = strchr(p, ']');
                if (eq != NULL)
                {
                    *eq = '\0';
                }
                inSection = strcasecmp(trim(p + 1), section) == 0;
            }
            else if (inSection && *p != ';' && (eq = strchr(p, '=')) != NULL)
            {
                *eq = '\0';
                if (strcasecmp(trim(p), key) == 0)
                {
                    fclose(f);
                    return copyOut(trim(eq + 1), retVal, size);
                }
            }
        }
    }
    if (f != NULL)
    {
        fclose(f);
    }
    snprintf(defCopy, sizeof(defCopy), "%s", def ? def : "");
    return copyOut(trim(defCopy), retVal, size);
}
