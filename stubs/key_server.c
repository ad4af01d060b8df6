/*
 * Stand-in for the three key libraries (kpub_generator, host_kdbg_acquirer and
 * target_kdbg_acquirer, 32 and 64), which sign in to the maker's key server and hand back keys
 * after an entitlement check. That server is a sign-in and licence service: it is not rebuilt
 * here, and this stand-in always refuses. Init, Term and release answer 0; every call that would
 * reach the server or read its key files answers 0x808F1107 (entitlement check failed) and hands
 * back no key, whatever its input.
 */
#include <stddef.h>
#include <stdint.h>

#define ERR_ENTITLEMENT ((int)0x808F1107)

int scePsmDrmGenerateKpubInit(const char *pu_ver, const char *env, const char *proxyServer, int proxyPort)
{
    (void)pu_ver; (void)env; (void)proxyServer; (void)proxyPort;
    return 0;
}

int scePsmDrmGenerateKpub(const char *signInID, const char *password, const char *commonName, int uploadState,
                          void **devPkcs12, int *devPkcs12Size, char *certCommonName, char *certCreateTime)
{
    (void)signInID; (void)password; (void)commonName; (void)uploadState; (void)certCommonName; (void)certCreateTime;
    *devPkcs12 = NULL;
    *devPkcs12Size = 0;
    return ERR_ENTITLEMENT;
}

int scePsmDrmGenerateQaKpub(const char *signInID, const char *password, const char *commonName, int uploadState,
                            void **devPkcs12, int *devPkcs12Size, char *certCommonName, char *certCreateTime)
{
    return scePsmDrmGenerateKpub(signInID, password, commonName, uploadState, devPkcs12, devPkcs12Size,
                                 certCommonName, certCreateTime);
}

int scePsmDrmGetCertInfo(const void *devPkcs12, int devPkcs12Size, char *certCommonName, char *certCreateTime)
{
    (void)devPkcs12; (void)devPkcs12Size; (void)certCommonName; (void)certCreateTime;
    return ERR_ENTITLEMENT;
}

int scePsmDrmGetAccountId(const void *devPkcs12, int devPkcs12Size, int64_t *accountId)
{
    (void)devPkcs12; (void)devPkcs12Size; (void)accountId;
    return ERR_ENTITLEMENT;
}

int scePsmDrmReleaseDevPkcs12(void *devPkcs12)
{
    (void)devPkcs12;
    return 0;
}

int scePsmDrmGenerateKpubTerm(void)
{
    return 0;
}

int scePsmDrmGetHostKdbgInit(const char *pu_ver, const char *env, const char *proxyServer, int proxyPort)
{
    return scePsmDrmGenerateKpubInit(pu_ver, env, proxyServer, proxyPort);
}

int scePsmDrmGetHostKdbg(const char *signInID, const char *password, const char *titleIdentifier,
                         const void *devPkcs12, int devPkcs12Size, void *hostKdbg, char *expiration)
{
    (void)signInID; (void)password; (void)titleIdentifier; (void)devPkcs12; (void)devPkcs12Size;
    (void)hostKdbg; (void)expiration;
    return ERR_ENTITLEMENT;
}

int scePsmDrmGetHostKdbgTerm(void)
{
    return 0;
}

int scePsmDrmGetTargetKdbgInit(const char *pu_ver, const char *env, const char *proxyServer, int proxyPort)
{
    return scePsmDrmGenerateKpubInit(pu_ver, env, proxyServer, proxyPort);
}

int scePsmDrmGetTargetKdbg(const char *signInID, const char *password, const void *c1, const char *titleIdentifier,
                           const void *devPkcs12, int devPkcs12Size, void *r1, void *eTargetKdbg, char *expiration)
{
    (void)signInID; (void)password; (void)c1; (void)titleIdentifier; (void)devPkcs12; (void)devPkcs12Size;
    (void)r1; (void)eTargetKdbg; (void)expiration;
    return ERR_ENTITLEMENT;
}

int scePsmDrmGetTitleQaTargetKdbg(const char *signInID, const char *password, const void *c1, const char *titleIdentifier,
                                  const void *qaPkcs12, int qaPkcs12Size, int64_t devAccountId, void *r1,
                                  void *eTargetKdbg, char *expiration)
{
    (void)devAccountId;
    return scePsmDrmGetTargetKdbg(signInID, password, c1, titleIdentifier, qaPkcs12, qaPkcs12Size, r1, eTargetKdbg,
                                  expiration);
}

int scePsmDrmGetTargetKdbgTerm(void)
{
    return 0;
}
