/*
 * Stands in for Emsisoft's a2framework library (a2framework.dll), which 006's A2framework class
 * calls through P/Invoke, so the managed-antivirus code can run where no Emsisoft product is
 * installed. The licence check stays in force: the licence is reported expired, every product key
 * is refused, and what needs a licence (scans, updates, enabling protection) is refused. No scan
 * is ever running and no threat is logged. Number settings are kept in memory; string settings
 * are accepted and read back empty.
 *
 * Built by a2framework.csproj with gcc as liba2framework.so; Mono finds it by library probing
 * ("a2framework.dll" -> liba2framework.so) in the directory of the calling assembly.
 * Strings are UTF-16, as the callers marshal them (LPWStr, CharSet.Unicode).
 */
#include <stdint.h>
#include <string.h>

#define A2_OK 0
#define A2_LICENSE_EXPIRED 2
#define A2_KEY_REFUSED 3
#define A2_NOT_FOUND 4
#define A2_BUFFER_TOO_SMALL 5
#define SETTINGS_COUNT 128

typedef uint16_t wchar16;

typedef struct {
    int32_t Millis, Second, Minute, Hour, Day, Month, Year;
} TTypeTime;

static int32_t settings[SETTINGS_COUNT];

/* Copies an ASCII text into the caller's UTF-16 buffer; return_length gets its length. */
static int copy_text(const char *text, wchar16 *buffer, int32_t buffer_length, int32_t *return_length)
{
    int32_t length = (int32_t)strlen(text);
    if (return_length)
        *return_length = length;
    if (!buffer || buffer_length <= length)
        return A2_BUFFER_TOO_SMALL;
    for (int32_t i = 0; i < length; i++)
        buffer[i] = (wchar16)text[i];
    buffer[length] = 0;
    return A2_OK;
}

int32_t InitializeClientPipe(const wchar16 *server, const wchar16 *service_name, const wchar16 *client_name) { return 1; }

int32_t oiIsUpdateInProgress(void) { return 0; }
int32_t oiFullSystemScan(void) { return A2_LICENSE_EXPIRED; }
int32_t oiIsScanInProgress(void) { return 0; }
int32_t oiIsProductRunning(void) { return 1; }
int32_t oiCheckRTP(void) { return 0; }
int32_t oiEnableRTP(void) { return A2_LICENSE_EXPIRED; }
int32_t oiCheckAP(void) { return 0; }
int32_t oiEnableAP(void) { return A2_LICENSE_EXPIRED; }
int32_t oiUpdateProduct(void) { return A2_LICENSE_EXPIRED; }

/* Called both with and without a time structure: no full scan has ever run, and the pointer is
 * never touched. */
int32_t oiGetLastFullSystemScanTime(TTypeTime *scan_time) { return A2_NOT_FOUND; }

int32_t oiDefinitionsSourceCheck(int32_t *version) { *version = 0; return A2_OK; }

/* The licence expired on 2020-01-01. */
int32_t oiGetExpirationDate(TTypeTime *exdate)
{
    memset(exdate, 0, sizeof(*exdate));
    exdate->Day = 1;
    exdate->Month = 1;
    exdate->Year = 2020;
    return A2_OK;
}

int32_t oiGetEngineVersion(wchar16 *version, int32_t buffer_length, int32_t *return_length) { return copy_text("0.0.0.0", version, buffer_length, return_length); }
int32_t oiGetProductVersion(wchar16 *version, int32_t buffer_length, int32_t *return_length) { return copy_text("0.0.0.0", version, buffer_length, return_length); }
int32_t oiGetProductFolder(wchar16 *path, int32_t buffer_length, int32_t *return_length) { copy_text("", path, buffer_length, return_length); return A2_NOT_FOUND; }
int32_t oiGetUninstallString(wchar16 *path, int32_t buffer_length, int32_t *return_length) { copy_text("", path, buffer_length, return_length); return A2_NOT_FOUND; }

int32_t oiGetNextThreat(int32_t prev_log_id, void *info, uint32_t info_size) { return A2_NOT_FOUND; }

int32_t oiIsExpired(void) { return 1; }
int32_t oiUpdateLicenseInfo(void) { return A2_OK; }
int32_t oiStartSystemScanEx(void *settings_struct) { return A2_LICENSE_EXPIRED; }

int32_t oiGetSetting(int32_t setting_id, int32_t *value)
{
    if (setting_id < 0 || setting_id >= SETTINGS_COUNT)
        return A2_NOT_FOUND;
    *value = settings[setting_id];
    return A2_OK;
}

int32_t oiSetSetting(int32_t setting_id, int32_t value)
{
    if (setting_id < 0 || setting_id >= SETTINGS_COUNT)
        return A2_NOT_FOUND;
    settings[setting_id] = value;
    return A2_OK;
}

int32_t oiGetStringSetting(int32_t setting_id, wchar16 *buffer, int32_t buffer_length, int32_t *return_length) { return copy_text("", buffer, buffer_length, return_length); }
int32_t oiSetStringSetting(int32_t setting_id, const wchar16 *value) { return A2_OK; }

int32_t oiSetProductKeyEx(const wchar16 *new_key, int32_t license_type) { return A2_KEY_REFUSED; }
int32_t oiGetLicenseType(void) { return 0; }
