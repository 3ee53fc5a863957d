/*
 * Stand-in for the product's native helper library PrintHelperUtilities.dll, built as
 * libPrintHelperUtilities.so beside PrintHelper.exe. It keeps its state in files under
 * PRINTHELPER_APPDATA (default ~/.local/share/PrintHelper):
 *   PrintHelperUtilities.log              the log lines of XLog*ExternImpl
 *   Spooler/<queue>/Port.txt              the queue's port: host, port monitor type, SNMP read community (a line each)
 *   Spooler/<queue>/Forms.txt             the queue's printer forms: "name,width,height" in microns, a line each
 *   Snmp/<host>.txt                       a printer's SNMP agent: "read <community>", "write <community>",
 *                                         then "<oid> <type> <value>" a line each (type 2 integer, 4 string)
 * Status values returned by the spooler and SNMP exports:
 *   0 success, 1 no such queue or agent, 2 wrong community, 3 no such OID, 4 wrong data type,
 *   5 bad value, 6 I/O error.
 * GetUserDefaultUILanguage (Kernel32.dll, mapped here by PrintHelper.exe.config) answers the user's UI
 * language id from the locale: LC_ALL, else LC_MESSAGES, else LANG.
 * EnumerateFormsDatabase returns the number of forms, or -1 for a queue that does not exist.
 * Strings are UTF-16 (LPWStr) for the spooler and SNMP exports and ANSI (LPStr) for the log exports.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define ST_OK 0
#define ST_NO_SUCH_QUEUE_OR_AGENT 1
#define ST_WRONG_COMMUNITY 2
#define ST_NO_SUCH_OID 3
#define ST_WRONG_TYPE 4
#define ST_BAD_VALUE 5
#define ST_IO_ERROR 6
#define SNMP_INTEGER 2
#define SNMP_STRING 4
#define PORT_MONITOR_STANDARD_TCPIP 1

static int g_indent = 0;

static const struct { const char *name; int width, height; } g_builtInForms[] = {
    { "Letter", 215900, 279400 }, { "Legal", 215900, 355600 }, { "Executive", 184150, 266700 },
    { "A3", 297000, 420000 }, { "A4", 210000, 297000 }, { "A5", 148000, 210000 },
    { "B5 (JIS)", 182000, 257000 }, { "Envelope #10", 104775, 241300 },
};

static void data_path(char *out, size_t size, const char *sub, const char *name, const char *leaf)
{
    const char *root = getenv("PRINTHELPER_APPDATA");
    char fallback[1024];
    if (!root || !*root) {
        snprintf(fallback, sizeof fallback, "%s/.local/share/PrintHelper", getenv("HOME") ? getenv("HOME") : "/tmp");
        root = fallback;
    }
    snprintf(out, size, "%s%s%s%s%s%s%s", root, sub ? "/" : "", sub ? sub : "", name ? "/" : "", name ? name : "",
             leaf ? "/" : "", leaf ? leaf : "");
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Writes at most cch UTF-16 units including the terminator; returns the units written without it. */
static size_t utf8_to_utf16(const char *in, uint16_t *out, size_t cch)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s && n + 1 < cch) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) {
            if (n + 2 >= cch) break;
            c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF);
        }
        else out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

static uint16_t *utf16_dup(const char *in, uint32_t *length)
{
    size_t cch = strlen(in) + 1;
    uint16_t *out = malloc(cch * sizeof(uint16_t));
    *length = (uint32_t)utf8_to_utf16(in, out, cch);
    return out;
}

static int is_directory(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static void chomp(char *line)
{
    line[strcspn(line, "\r\n")] = 0;
}

/* ---- Log ---- */

static void write_log(const char *level, const char *message, int line, const char *file, const char *member)
{
    char path[2048];
    data_path(path, sizeof path, NULL, NULL, NULL);
    mkdir(path, 0755);
    data_path(path, sizeof path, "PrintHelperUtilities.log", NULL, NULL);
    FILE *f = fopen(path, "a");
    if (!f) return;
    char stamp[32];
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s [%s] %*s%s(%d) %s: %s\n", stamp, level, g_indent * 2, "", file ? file : "", line, member ? member : "", message ? message : "");
    fclose(f);
}

#define LOG_EXPORT(name, level) \
    EXPORT void name(const char *message, int line, const char *file, const char *member) { write_log(level, message, line, file, member); }
LOG_EXPORT(XLog1ExternImpl, "Log1")
LOG_EXPORT(XLog2ExternImpl, "Log2")
LOG_EXPORT(XLog3ExternImpl, "Log3")
LOG_EXPORT(XLog4ExternImpl, "Log4")
LOG_EXPORT(XLogErrorExternImpl, "Error")
LOG_EXPORT(XLogFlow1ExternImpl, "Flow1")
LOG_EXPORT(XLogFlow2ExternImpl, "Flow2")
LOG_EXPORT(XLogFlow3ExternImpl, "Flow3")

EXPORT void XlogIncreaseIndentImpl(void) { g_indent++; }
EXPORT void XlogDecreaseIndentImpl(void) { if (g_indent > 0) g_indent--; }

/* The assertion facility is off on this machine: failed assertions are ignored. */
EXPORT int IsAssertionFacilityEnabledExternImpl(void) { return 0; }

EXPORT int DetermineActionForFailedAssertionExternImpl(const char *condition, const char *message, int type, int displayLastError,
                                                       int line, const char *member, const char *file)
{
    write_log("Assert", message, line, file, member);
    return 0;
}

/* ---- Spooler ---- */

/* Copies in to out with &, <, > and " as XML entities; out holds 6 bytes for each byte of in. */
static void xml_escape(const char *in, char *out)
{
    for (; *in; in++) {
        switch (*in) {
        case '&': out = stpcpy(out, "&amp;"); break;
        case '<': out = stpcpy(out, "&lt;"); break;
        case '>': out = stpcpy(out, "&gt;"); break;
        case '"': out = stpcpy(out, "&quot;"); break;
        default: *out++ = *in;
        }
    }
    *out = 0;
}

EXPORT int EnumerateFormsDatabase(const uint16_t *printerName, int includeBuiltInForms, int includePrinterForms,
                                  uint16_t **formDataXml, uint32_t *sizeInCharsOut)
{
    char queue[1024], path[2048], line[1024];
    size_t capacity = 4096, used = 0;
    char *xml = malloc(capacity);
    int count = 0;

    utf16_to_utf8(printerName, queue, sizeof queue);
    data_path(path, sizeof path, "Spooler", queue, NULL);
    if (includePrinterForms && (!*queue || !is_directory(path))) {
        free(xml);
        *formDataXml = utf16_dup("", sizeInCharsOut);
        return -1;
    }

    used += snprintf(xml + used, capacity - used, "<Forms>");
    for (size_t i = 0; includeBuiltInForms && i < sizeof g_builtInForms / sizeof g_builtInForms[0]; i++, count++) {
        used += snprintf(xml + used, capacity - used, "<Form Name=\"%s\" Width=\"%d\" Height=\"%d\" Source=\"BuiltIn\"/>",
                         g_builtInForms[i].name, g_builtInForms[i].width, g_builtInForms[i].height);
    }
    data_path(path, sizeof path, "Spooler", queue, "Forms.txt");
    FILE *f = includePrinterForms ? fopen(path, "r") : NULL;
    while (f && fgets(line, sizeof line, f)) {
        char name[512], escaped[6 * 512];
        int width, height;
        if (sscanf(line, "%511[^,],%d,%d", name, &width, &height) != 3) continue;
        xml_escape(name, escaped);
        if (capacity - used < 4096) xml = realloc(xml, capacity *= 2);
        used += snprintf(xml + used, capacity - used, "<Form Name=\"%s\" Width=\"%d\" Height=\"%d\" Source=\"Printer\"/>", escaped, width, height);
        count++;
    }
    if (f) fclose(f);
    snprintf(xml + used, capacity - used, "</Forms>");

    *formDataXml = utf16_dup(xml, sizeInCharsOut);
    free(xml);
    return count;
}

EXPORT int GetPrinterIpOrHostNameAndSnmpReadCommunityNameStandardMethod(const uint16_t *printerName, uint16_t *ipOrHostNameOut,
                                                                         int *portMonitorType, uint16_t *snmpReadCommunityNameOut,
                                                                         int ignoreManualOverrides)
{
    char queue[1024], path[2048], host[512] = "", monitor[64] = "", community[512] = "";
    utf16_to_utf8(printerName, queue, sizeof queue);
    *portMonitorType = -1;
    ipOrHostNameOut[0] = snmpReadCommunityNameOut[0] = 0;

    data_path(path, sizeof path, "Spooler", queue, NULL);
    if (!*queue || !is_directory(path)) return ST_NO_SUCH_QUEUE_OR_AGENT;
    data_path(path, sizeof path, "Spooler", queue, "Port.txt");
    FILE *f = fopen(path, "r");
    if (!f) return ST_IO_ERROR;
    if (fgets(host, sizeof host, f) && fgets(monitor, sizeof monitor, f)) fgets(community, sizeof community, f);
    fclose(f);
    chomp(host);
    chomp(community);

    utf8_to_utf16(host, ipOrHostNameOut, 256);
    utf8_to_utf16(community, snmpReadCommunityNameOut, 256);
    *portMonitorType = atoi(monitor);
    return ST_OK;
}

EXPORT int InstallDirectedIppQueueInstanceFromIpOrHostName(const uint16_t *ipOrHostName)
{
    char host[512], path[2048];
    utf16_to_utf8(ipOrHostName, host, sizeof host);
    if (!*host || strchr(host, '/')) return ST_BAD_VALUE;

    data_path(path, sizeof path, NULL, NULL, NULL);
    mkdir(path, 0755);
    data_path(path, sizeof path, "Spooler", NULL, NULL);
    mkdir(path, 0755);
    data_path(path, sizeof path, "Spooler", host, NULL);
    mkdir(path, 0755);
    data_path(path, sizeof path, "Spooler", host, "Port.txt");
    FILE *f = fopen(path, "w");
    if (!f) return ST_IO_ERROR;
    fprintf(f, "%s\n%d\npublic\n", host, PORT_MONITOR_STANDARD_TCPIP);
    fclose(f);
    return ST_OK;
}

/* ---- Printers' SNMP agents ---- */

static int snmp_check_community(FILE *f, const char *kind, const char *community)
{
    char line[1024], expected[512] = "";
    rewind(f);
    while (fgets(line, sizeof line, f)) {
        char key[16];
        chomp(line);
        if (sscanf(line, "%15s %511s", key, expected) == 2 && strcmp(key, kind) == 0) break;
        expected[0] = 0;
    }
    return *expected && strcmp(expected, community) == 0;
}

EXPORT int SnmpGetValueByType(const uint16_t *ipOrHostname, const uint16_t *oid, int dataType, const uint16_t *readCommunity,
                              uint16_t *valueRead)
{
    char host[512], wantedOid[256], community[512], path[2048], line[1024];
    utf16_to_utf8(ipOrHostname, host, sizeof host);
    utf16_to_utf8(oid, wantedOid, sizeof wantedOid);
    utf16_to_utf8(readCommunity, community, sizeof community);
    if (!readCommunity) strcpy(community, "public");
    valueRead[0] = 0;

    snprintf(line, sizeof line, "%s.txt", host);
    data_path(path, sizeof path, "Snmp", line, NULL);
    FILE *f = strchr(host, '/') ? NULL : fopen(path, "r");
    if (!f) return ST_NO_SUCH_QUEUE_OR_AGENT;
    int status = snmp_check_community(f, "read", community) ? ST_NO_SUCH_OID : ST_WRONG_COMMUNITY;
    rewind(f);
    while (status == ST_NO_SUCH_OID && fgets(line, sizeof line, f)) {
        char lineOid[256];
        int type, offset;
        chomp(line);
        if (sscanf(line, "%255s %d %n", lineOid, &type, &offset) < 2 || strcmp(lineOid, wantedOid) != 0) continue;
        if (type != dataType) status = ST_WRONG_TYPE;
        else { utf8_to_utf16(line + offset, valueRead, 257); status = ST_OK; }
    }
    fclose(f);
    return status;
}

EXPORT int SnmpSetValueByType(const uint16_t *ipOrHostname, const uint16_t *oid, int dataType, const uint16_t *newValue,
                              const uint16_t *writeCommunity)
{
    char host[512], setOid[256], value[1024], community[512], path[2048], line[2048];
    utf16_to_utf8(ipOrHostname, host, sizeof host);
    utf16_to_utf8(oid, setOid, sizeof setOid);
    utf16_to_utf8(newValue, value, sizeof value);
    utf16_to_utf8(writeCommunity, community, sizeof community);
    if (!writeCommunity) strcpy(community, "private");
    if (dataType != SNMP_INTEGER && dataType != SNMP_STRING) return ST_WRONG_TYPE;
    if (dataType == SNMP_INTEGER && (!*value || value[strspn(value, "-0123456789")])) return ST_BAD_VALUE;

    snprintf(line, sizeof line, "%s.txt", host);
    data_path(path, sizeof path, "Snmp", line, NULL);
    FILE *f = strchr(host, '/') ? NULL : fopen(path, "r");
    if (!f) return ST_NO_SUCH_QUEUE_OR_AGENT;
    if (!snmp_check_community(f, "write", community)) { fclose(f); return ST_WRONG_COMMUNITY; }

    /* Rewrite the agent's file with the OID's new value, keeping every other line. */
    char tempPath[2100];
    snprintf(tempPath, sizeof tempPath, "%s.tmp", path);
    FILE *out = fopen(tempPath, "w");
    if (!out) { fclose(f); return ST_IO_ERROR; }
    int status = ST_OK, found = 0;
    rewind(f);
    while (fgets(line, sizeof line, f)) {
        char lineOid[256];
        int type;
        if (sscanf(line, "%255s %d", lineOid, &type) == 2 && strcmp(lineOid, setOid) == 0) {
            found = 1;
            if (type != dataType) status = ST_WRONG_TYPE;
            else continue;
        }
        fputs(line, out);
    }
    if (status == ST_OK) fprintf(out, "%s %d %s\n", setOid, dataType, value);
    fclose(f);
    fclose(out);
    if (status != ST_OK || !found) {
        /* A set of an OID that the agent does not have is refused, as an agent refuses it. */
        remove(tempPath);
        return status != ST_OK ? status : ST_NO_SUCH_OID;
    }
    return rename(tempPath, path) == 0 ? ST_OK : ST_IO_ERROR;
}

/* ---- Kernel32 ---- */

static const struct { const char *code; uint16_t primary; } g_languages[] = {
    { "ar", 1 }, { "bg", 2 }, { "ca", 3 }, { "zh", 4 }, { "cs", 5 }, { "da", 6 }, { "de", 7 }, { "el", 8 }, { "en", 9 },
    { "es", 10 }, { "fi", 11 }, { "fr", 12 }, { "he", 13 }, { "hu", 14 }, { "it", 16 }, { "ja", 17 }, { "ko", 18 },
    { "nl", 19 }, { "nb", 20 }, { "nn", 20 }, { "no", 20 }, { "pl", 21 }, { "pt", 22 }, { "ro", 24 }, { "ru", 25 },
    { "hr", 26 }, { "sv", 29 }, { "tr", 31 }, { "uk", 34 },
};

#define SUBLANG_DEFAULT 1
#define MAKELANGID(primary, sub) ((uint16_t)(((sub) << 10) | (primary)))

/* Languages not in the table answer LANG_NEUTRAL; C, POSIX or no locale answers en-US. */
EXPORT uint16_t GetUserDefaultUILanguage(void)
{
    const char *names[] = { "LC_ALL", "LC_MESSAGES", "LANG" }, *locale = NULL;
    for (size_t i = 0; i < 3 && (!locale || !*locale); i++) locale = getenv(names[i]);
    if (!locale || !*locale || strcmp(locale, "C") == 0 || strncmp(locale, "C.", 2) == 0 || strcmp(locale, "POSIX") == 0)
        return MAKELANGID(9, SUBLANG_DEFAULT);

    if (strncmp(locale, "zh_TW", 5) == 0) return MAKELANGID(4, 1);
    if (strncmp(locale, "zh_CN", 5) == 0) return MAKELANGID(4, 2);
    if (strncmp(locale, "zh_HK", 5) == 0) return MAKELANGID(4, 3);
    if (strncmp(locale, "zh_SG", 5) == 0) return MAKELANGID(4, 4);
    size_t length = strcspn(locale, "_.@");
    for (size_t i = 0; i < sizeof g_languages / sizeof g_languages[0]; i++) {
        if (strlen(g_languages[i].code) == length && strncmp(locale, g_languages[i].code, length) == 0)
            return MAKELANGID(g_languages[i].primary, SUBLANG_DEFAULT);
    }
    return MAKELANGID(0, SUBLANG_DEFAULT);
}
