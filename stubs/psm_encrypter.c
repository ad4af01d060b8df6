/*
 * Stand-in for the encrypter library (psm_encrypter32.dll / psm_encrypter64.dll), which can't be
 * had here. The real one checks the publisher licence that the keys carry; this one passes no
 * licence check: it copies the file for the type Plain and refuses every other type with
 * 0x808F1107 (entitlement check failed), whatever the keys.
 */
#include <stdio.h>
#include <strings.h>

#define ERR_INVALID_PATH    ((int)0x80010004)
#define ERR_STORAGE         ((int)0x80010005)
#define ERR_ENTITLEMENT     ((int)0x808F1107)

int scePsmEdataEncrypt(const char *inputFile, const char *outputFile, const char *type,
                       const unsigned char *publisherKey, int publisherKeySize,
                       const unsigned char *appKey, int appKeySize)
{
    char buf[65536];
    size_t n;
    FILE *in, *out;
    int rc = 0;
    (void)publisherKey;
    (void)publisherKeySize;
    (void)appKey;
    (void)appKeySize;
    if (strcasecmp(type, "Plain") != 0)
        return ERR_ENTITLEMENT;
    if (!(in = fopen(inputFile, "rb")))
        return ERR_INVALID_PATH;
    if (!(out = fopen(outputFile, "wb"))) {
        fclose(in);
        return ERR_STORAGE;
    }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
        if (fwrite(buf, 1, n, out) != n)
            rc = ERR_STORAGE;
    fclose(in);
    if (fclose(out) != 0)
        rc = ERR_STORAGE;
    return rc;
}
