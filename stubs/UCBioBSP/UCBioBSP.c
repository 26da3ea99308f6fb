/* Stand-in for the reader maker's native UCBioBSP.dll and the reader's card slot, built as
   libUCBioBSP.so. UCBIO_DEVICES lists the attached readers as the .NET stand-in reads it
   (NAME:NAMEID entries, NAMEID in hex, comma-separated); UCBIO_CARD holds the serial of the
   card on the reader as hex digits, byte by byte. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FAILED 1

int UCBioAPI_Init(int *phandler)
{
    *phandler = 1;
    return 0;
}

uint32_t UCBioAPI_OpenDevice(int hHandle, int16_t nDeviceID)
{
    const char *devices = getenv("UCBIO_DEVICES");
    int instances[256] = { 0 };
    uint32_t ret = FAILED;
    char *copy, *entry, *rest;

    if (devices == NULL)
        return FAILED;
    copy = strdup(devices);
    for (entry = strtok_r(copy, ",", &rest); entry != NULL; entry = strtok_r(NULL, ",", &rest))
    {
        char *colon = strchr(entry, ':');
        if (colon != NULL)
        {
            int nameId = (int)strtol(colon + 1, NULL, 16) & 0xff;
            if ((int16_t)(nameId + (instances[nameId]++ << 8)) == nDeviceID)
                ret = 0;
        }
    }
    free(copy);
    return ret;
}

uint32_t UCBioAPI_SC_ReadSerial(int hHandle, uint32_t pResultBuff[5], uint16_t *nResultLen, uint16_t wLed)
{
    const char *card = getenv("UCBIO_CARD");
    uint8_t *bytes = (uint8_t *)pResultBuff;
    uint16_t len = 0;

    memset(pResultBuff, 0, 5 * sizeof(uint32_t));
    *nResultLen = 0;
    if (card == NULL)
        return FAILED;
    while (len < 5 * sizeof(uint32_t) && 2 * len < strlen(card) && sscanf(card + 2 * len, "%2hhx", &bytes[len]) == 1)
        len++;
    *nResultLen = len;
    return 0;
}

uint32_t UCBioAPI_CloseDevice(int hHandle, int16_t nDeviceID)
{
    return 0;
}

uint32_t UCBioAPI_Terminate(int hHandle)
{
    return 0;
}
