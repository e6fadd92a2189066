/*
 * Stands in for Emsisoft's a2framework library (a2framework.dll), which 006's A2framework class
 * calls through P/Invoke, so the managed-antivirus code can run where no Emsisoft product is
 * installed. The licence check stays in force: the licence is reported expired, every product key
 * is refused, and what needs a licence (scans, enabling protection) is refused. No scan
 * is ever running and no threat is logged. Number settings are kept in memory.
 *
 * Built by a2framework.csproj with gcc as liba2framework.so; Mono finds it by library probing
 * ("a2framework.dll" -> liba2framework.so) in the directory of the calling assembly.
 * Strings are UTF-16, as the callers marshal them (LPWStr, CharSet.Unicode).
 */
#include <stdint.h>

#define A2_OK 0
#define A2_LICENSE_EXPIRED 2
#define A2_KEY_REFUSED 3
#define A2_NOT_FOUND 4
#define SETTINGS_COUNT 128

typedef uint16_t wchar16;

static int32_t settings[SETTINGS_COUNT];

int32_t InitializeClientPipe(const wchar16 *server, const wchar16 *service_name, const wchar16 *client_name) { return 1; }

int32_t oiIsScanInProgress(void) { return 0; }
int32_t oiCheckRTP(void) { return 0; }
int32_t oiEnableRTP(void) { return A2_LICENSE_EXPIRED; }
int32_t oiCheckAP(void) { return 0; }
int32_t oiEnableAP(void) { return A2_LICENSE_EXPIRED; }

int32_t oiGetNextThreat(int32_t prev_log_id, void *info, uint32_t info_size) { return A2_NOT_FOUND; }

int32_t oiIsExpired(void) { return 1; }
int32_t oiUpdateLicenseInfo(void) { return A2_OK; }
int32_t oiStartSystemScanEx(void *settings_struct) { return A2_LICENSE_EXPIRED; }

int32_t oiSetSetting(int32_t setting_id, int32_t value)
{
    if (setting_id < 0 || setting_id >= SETTINGS_COUNT)
        return A2_NOT_FOUND;
    settings[setting_id] = value;
    return A2_OK;
}

int32_t oiSetProductKeyEx(const wchar16 *new_key, int32_t license_type) { return A2_KEY_REFUSED; }
int32_t oiGetLicenseType(void) { return 0; }
