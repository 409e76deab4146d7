/* Stand-in for a device maker's seed & key library. Built twice by the stubs project:
 * libseedkey_standard.so exports only the standard XCP key function;
 * libseedkey_password.so (-DWITH_PASSWORD) adds the level & password key and the password check.
 * The stand-in device (XcpSlave.cs) checks keys by the same rules. */
#include <string.h>

#define MAX_PASSWORD 64

/* Standard key: every seed byte mixed with the resource and its position. Returns 0 on success. */
int XCP_ComputeKeyFromSeed(unsigned char privilege, unsigned char seedLength, const unsigned char *seed,
                           unsigned char *keyLength, unsigned char *key)
{
    if (*keyLength < seedLength)
        return 1;
    for (int i = 0; i < seedLength; i++)
        key[i] = (unsigned char)(seed[i] ^ (0x5A + privilege + i));
    *keyLength = seedLength;
    return 0;
}

#ifdef WITH_PASSWORD
/* Key for a level and password: the level, then every seed byte mixed with a hash of both. */
int XCP_ComputeKeyFromSeedWithPassword(unsigned char level, const char *password, unsigned char privilege,
                                       unsigned char seedLength, const unsigned char *seed,
                                       unsigned char *keyLength, unsigned char *key)
{
    unsigned char hash = level;
    if (*keyLength < seedLength + 1)
        return 1;
    for (const char *c = password; *c; c++)
        hash = (unsigned char)(hash * 31 + (unsigned char)*c);
    key[0] = level;
    for (int i = 0; i < seedLength; i++)
        key[i + 1] = (unsigned char)(seed[i] ^ (hash + privilege + i));
    *keyLength = (unsigned char)(seedLength + 1);
    return 0;
}

/* A password is printable ASCII of at most 64 characters. Returns 1 when valid. */
int XCP_IsValidPassword(const char *password)
{
    size_t length = strlen(password);
    if (length > MAX_PASSWORD)
        return 0;
    for (size_t i = 0; i < length; i++)
        if (password[i] < 0x20 || password[i] > 0x7E)
            return 0;
    return 1;
}
#endif
