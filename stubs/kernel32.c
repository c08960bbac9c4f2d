/*
 * Stand-in for kernel32.dll, for the programs run here under Mono (Linux has no Windows API).
 * Only the calls the project makes: WritePrivateProfileString and GetPrivateProfileString in
 * their ANSI (UTF-8 here) and UTF-16 forms, on real INI files; OutputDebugString, written to
 * standard error; GetSystemDefaultLCID, from the locale named by LANG.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

/* Windows takes '\' and '/' alike as path separators. */
static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static char *read_file(const char *path)
{
    char *name = unix_path(path);
    FILE *f = fopen(name, "rb");
    free(name);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(len + 1);
    data[fread(data, 1, len, f)] = 0;
    fclose(f);
    return data;
}

/* The text of [start, end) without surrounding blanks, compared case-insensitively. */
static int same_name(const char *start, const char *end, const char *name)
{
    while (start < end && (*start == ' ' || *start == '\t'))
        start++;
    while (end > start && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r'))
        end--;
    size_t len = strlen(name);
    return (size_t)(end - start) == len && strncasecmp(start, name, len) == 0;
}

/* One line of the file: [start, end) without its line break, next the start of the next line. */
struct line { const char *start, *end, *next; };

static int next_line(const char *pos, struct line *l)
{
    if (!*pos)
        return 0;
    l->start = pos;
    l->end = strchr(pos, '\n');
    if (!l->end)
        l->end = pos + strlen(pos);
    l->next = *l->end ? l->end + 1 : l->end;
    return 1;
}

static const char *section_name(const struct line *l, const char **name_end)
{
    const char *s = l->start;
    while (s < l->end && (*s == ' ' || *s == '\t'))
        s++;
    if (s == l->end || *s != '[')
        return NULL;
    const char *close = memchr(s, ']', l->end - s);
    if (!close)
        return NULL;
    *name_end = close;
    return s + 1;
}

/* The value of key in section, with its line in *key_line; *section_last is the section's last
 * entry (or its header), its start NULL where there is no such section. */
static char *find_key(const char *data, const char *section, const char *key,
                      struct line *key_line, struct line *section_last)
{
    struct line l;
    int in_section = 0;
    const char *name, *name_end;
    section_last->start = NULL;
    for (const char *pos = data; next_line(pos, &l); pos = l.next) {
        if ((name = section_name(&l, &name_end))) {
            in_section = same_name(name, name_end, section);
            if (in_section)
                *section_last = l;
            continue;
        }
        if (!in_section)
            continue;
        const char *eq = memchr(l.start, '=', l.end - l.start);
        if (!same_name(l.start, l.end, ""))
            *section_last = l;
        if (eq && same_name(l.start, eq, key)) {
            *key_line = l;
            const char *v = eq + 1, *e = l.end;
            while (v < e && (*v == ' ' || *v == '\t'))
                v++;
            while (e > v && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r'))
                e--;
            return strndup(v, e - v);
        }
    }
    return NULL;
}

/* The value of key in section, or the default when the file, section or key is missing. */
static char *get_string(const char *section, const char *key, const char *def, const char *file)
{
    char *data = read_file(file);
    struct line key_line, section_last;
    char *value = data ? find_key(data, section, key, &key_line, &section_last) : NULL;
    free(data);
    return value ? value : strdup(def ? def : "");
}

uint32_t GetPrivateProfileStringA(const char *section, const char *key, const char *def,
                                  char *buffer, uint32_t size, const char *file)
{
    char *value = get_string(section, key, def, file);
    uint32_t len = 0;
    if (size > 0) {
        len = strlen(value);
        if (len > size - 1)
            len = size - 1;
        memcpy(buffer, value, len);
        buffer[len] = 0;
    }
    free(value);
    return len;
}

int32_t WritePrivateProfileStringA(const char *section, const char *key, const char *value,
                                   const char *file)
{
    char *data = read_file(file);
    if (!data)
        data = strdup("");
    struct line key_line, section_last;
    char *old = find_key(data, section, key, &key_line, &section_last);
    const char *keep_until, *resume;
    const char *prefix = "", *header = "";
    if (old) {
        /* The key's line is replaced. */
        keep_until = key_line.start;
        resume = key_line.next;
    } else if (section_last.start) {
        /* A new key goes after the section's last entry. */
        keep_until = resume = section_last.next;
        if (section_last.next == section_last.end)
            prefix = "\r\n";
    } else {
        /* A new section goes at the end of the file. */
        keep_until = resume = data + strlen(data);
        if (resume > data && resume[-1] != '\n')
            prefix = "\r\n";
        header = section;
    }
    free(old);
    char *name = unix_path(file);
    FILE *f = fopen(name, "wb");
    free(name);
    if (!f) {
        free(data);
        return 0;
    }
    fwrite(data, 1, keep_until - data, f);
    fputs(prefix, f);
    if (*header)
        fprintf(f, "[%s]\r\n", header);
    fprintf(f, "%s=%s\r\n", key, value);
    fputs(resume, f);
    fclose(f);
    free(data);
    return 1;
}

static char *convert(const char *from, const char *to, const char *in, size_t in_len, size_t *out_len)
{
    iconv_t cd = iconv_open(to, from);
    size_t room = in_len * 2 + 4;
    char *out = calloc(room, 1), *o = out;
    char *i = (char *)in;
    iconv(cd, &i, &in_len, &o, &room);
    iconv_close(cd);
    *out_len = o - out;
    return out;
}

static char *from_utf16(const WCHAR *s)
{
    if (!s)
        return NULL;
    size_t n = 0, out_len;
    while (s[n])
        n++;
    return convert("UTF-16LE", "UTF-8", (const char *)s, n * 2, &out_len);
}

uint32_t GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                                  WCHAR *buffer, uint32_t size, const WCHAR *file)
{
    char *s = from_utf16(section), *k = from_utf16(key), *d = from_utf16(def), *f = from_utf16(file);
    char *value = get_string(s, k, d, f);
    size_t bytes;
    WCHAR *wide = (WCHAR *)convert("UTF-8", "UTF-16LE", value, strlen(value), &bytes);
    uint32_t len = 0;
    if (size > 0) {
        len = bytes / 2;
        if (len > size - 1)
            len = size - 1;
        memcpy(buffer, wide, len * 2);
        buffer[len] = 0;
    }
    free(s), free(k), free(d), free(f), free(value), free(wide);
    return len;
}

int32_t WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value,
                                   const WCHAR *file)
{
    char *s = from_utf16(section), *k = from_utf16(key), *v = from_utf16(value), *f = from_utf16(file);
    int32_t ret = WritePrivateProfileStringA(s, k, v, f);
    free(s), free(k), free(v), free(f);
    return ret;
}

void OutputDebugStringA(const char *text)
{
    fprintf(stderr, "%s\n", text);
}

/* Windows locale IDs of the locales LANG may name; a language alone takes its first entry. */
static const struct { const char *name; uint32_t lcid; } locales[] = {
    { "en_US", 0x0409 }, { "en_GB", 0x0809 }, { "en_AU", 0x0c09 }, { "en_CA", 0x1009 },
    { "de_DE", 0x0407 }, { "fr_FR", 0x040c }, { "fr_CA", 0x0c0c }, { "es_ES", 0x0c0a },
    { "es_MX", 0x080a }, { "it_IT", 0x0410 }, { "ja_JP", 0x0411 }, { "ko_KR", 0x0412 },
    { "zh_TW", 0x0404 }, { "zh_CN", 0x0804 }, { "zh_HK", 0x0c04 }, { "pt_BR", 0x0416 },
    { "pt_PT", 0x0816 }, { "ru_RU", 0x0419 }, { "nl_NL", 0x0413 }, { "pl_PL", 0x0415 },
    { "tr_TR", 0x041f }, { "sv_SE", 0x041d },
};

uint32_t GetSystemDefaultLCID(void)
{
    const char *lang = getenv("LANG");
    char name[16] = "";
    if (lang)
        snprintf(name, sizeof name, "%.*s", (int)strcspn(lang, ".@"), lang);
    size_t count = sizeof locales / sizeof locales[0];
    for (size_t i = 0; i < count; i++)
        if (strcmp(locales[i].name, name) == 0)
            return locales[i].lcid;
    for (size_t i = 0; i < count; i++)
        if (strncmp(locales[i].name, name, 2) == 0 && (name[2] == 0 || name[2] == '_'))
            return locales[i].lcid;
    /* C and POSIX are the plain English locale. */
    return 0x0409;
}
