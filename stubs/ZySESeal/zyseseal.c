/* Stand-in for the vendor's e-seal middleware ZySESeal.dll (declared by
 * 006_Zalriza/src/Zalriza/License/CardApi.cs; Mono maps it to this libZySESeal.so).
 * This file: one emulated SKF USB key kept in a folder, its SKF device listing (it also serves as
 * the drivers/ SKF library), and SM2/SM3 over OpenSSL 3. seal.c holds the GM/T 0031 seal codec.
 * Only the functions the product calls; return codes as its callers test them. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/ecdsa.h>
#include <openssl/param_build.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509v3.h>
#include "zyseseal.h"

#define DEV "ZySESeal-UKey"
#define CON "ZySESealCon"
#define PIN "123456"
#define PIN_TRIES 6
#define SAR_FAIL 0x0A000001
#define SAR_BUFFER_TOO_SMALL 0x0A000020
#define SAR_PIN_INCORRECT 0x0A000024
#define SAR_PIN_LOCKED 0x0A000025
#define SAR_NOT_LOGGED_IN 0x0A00002D
#define SAR_FILE_NOT_EXIST 0x0A000031

typedef struct { int login; } dev_t_;

/* ---- the key's folder: $ZYSESEAL_HOME, else ZySESeal.key beside this library (beside drivers/) ---- */
static const char *path(const char *name)
{
    static char dir[1024], p[1200];
    if (!*dir) {
        const char *e = getenv("ZYSESEAL_HOME");
        Dl_info di;
        if (e && *e)
            snprintf(dir, sizeof dir, "%s", e);
        else {
            char *s;
            dladdr((void *)path, &di);
            snprintf(dir, sizeof dir, "%s", di.dli_fname);
            s = strrchr(dir, '/');
            if (s) *s = 0; else strcpy(dir, ".");
            s = strrchr(dir, '/');
            if (s && !strcmp(s, "/drivers")) *s = 0;
            strcat(dir, "/ZySESeal.key");
        }
        mkdir(dir, 0700);
    }
    snprintf(p, sizeof p, "%s/%s", dir, name);
    return p;
}

static unsigned char *load(const char *name, size_t *n)
{
    FILE *f = fopen(path(name), "rb");
    unsigned char *b;
    long l;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); l = ftell(f); rewind(f);
    b = malloc(l + 1);
    *n = fread(b, 1, l, f);
    b[*n] = 0;
    fclose(f);
    return b;
}

static int save(const char *name, const void *d, size_t n)
{
    FILE *f = fopen(path(name), "wb");
    if (!f) return SAR_FAIL;
    fwrite(d, 1, n, f);
    fclose(f);
    return 0;
}

static EVP_PKEY *dev_key(void)
{
    FILE *f = fopen(path("sign.key"), "r");
    EVP_PKEY *k = f ? PEM_read_PrivateKey(f, NULL, NULL, NULL) : NULL;
    if (f) fclose(f);
    return k;
}

/* SM3withSM2 (distid 1234567812345678) signature of a certificate or request. */
static int sign_sm2(X509 *x, X509_REQ *rq, EVP_PKEY *k)
{
    EVP_MD_CTX *m = EVP_MD_CTX_new();
    EVP_PKEY_CTX *pc = NULL;
    int ok = EVP_DigestSignInit(m, &pc, EVP_sm3(), NULL, k) > 0
        && EVP_PKEY_CTX_set1_id(pc, SM2_ID, 16) > 0
        && (x ? X509_sign_ctx(x, m) : X509_REQ_sign_ctx(rq, m)) > 0;
    EVP_MD_CTX_free(m);
    return ok;
}

static void add_name(X509_NAME *n, char *dn)
{
    char *t, *sp;
    for (t = strtok_r(dn, ",/", &sp); t; t = strtok_r(NULL, ",/", &sp)) {
        char *v = strchr(t, '=');
        while (*t == ' ') t++;
        if (v) { *v++ = 0; X509_NAME_add_entry_by_txt(n, t, MBSTRING_UTF8, (unsigned char *)v, -1, -1, 0); }
    }
}

/* First use: the factory state (SM2 key, its certificate from the test CA, serial id, PIN). */
static int dev_init(void)
{
    struct stat st;
    FILE *f;
    EVP_PKEY *k, *cak = NULL;
    X509 *ca = NULL, *x;
    unsigned char r[8];
    char serial[40], dn[120];
    BIGNUM *bn;
    X509V3_CTX ctx;
    X509_EXTENSION *ext;
    int i, ok;

    if (stat(path("sign.cer"), &st) == 0) return 1;
    if ((f = fopen(TESTCA_DIR "/ca.key.pem", "r"))) { cak = PEM_read_PrivateKey(f, NULL, NULL, NULL); fclose(f); }
    if ((f = fopen(TESTCA_DIR "/ca.crt.pem", "r"))) { ca = PEM_read_X509(f, NULL, NULL, NULL); fclose(f); }
    if (!cak || !ca) return 0;
    k = EVP_PKEY_Q_keygen(NULL, NULL, "SM2");
    RAND_bytes(r, sizeof r);
    strcpy(serial, "ZY");
    for (i = 0; i < 8; i++) sprintf(serial + 2 + 2 * i, "%02X", r[i]);
    x = X509_new();
    X509_set_version(x, 2);
    bn = BN_bin2bn(r, sizeof r, NULL);
    BN_to_ASN1_INTEGER(bn, X509_get_serialNumber(x));
    X509_set_issuer_name(x, X509_get_subject_name(ca));
    snprintf(dn, sizeof dn, "C=CN,O=Zalriza Test,CN=ZySESeal %s", serial);
    add_name(X509_get_subject_name(x), dn);
    X509_gmtime_adj(X509_getm_notBefore(x), -3600);
    X509_time_adj_ex(X509_getm_notAfter(x), 3650, 0, NULL);
    X509_set_pubkey(x, k);
    X509V3_set_ctx(&ctx, ca, x, NULL, NULL, 0);
    ext = X509V3_EXT_conf_nid(NULL, &ctx, NID_key_usage, "critical,digitalSignature,nonRepudiation");
    X509_add_ext(x, ext, -1);
    ok = sign_sm2(x, NULL, cak);
    if (ok) {
        unsigned char *der = NULL;
        int n = i2d_X509(x, &der);
        f = fopen(path("sign.key"), "w");
        PEM_write_PrivateKey(f, k, NULL, NULL, 0, NULL, NULL);
        fclose(f);
        save("serial", serial, strlen(serial));
        save("pin", PIN " 6", strlen(PIN) + 2);
        save("sign.cer", der, n);
        OPENSSL_free(der);
    }
    X509_EXTENSION_free(ext); BN_free(bn); X509_free(x); X509_free(ca);
    EVP_PKEY_free(k); EVP_PKEY_free(cak);
    return ok;
}

/* ---- SKF driver entry (drivers/driver.ini names this library) ---- */
EXPORT uint32_t SKF_EnumDev(int present, char *list, uint32_t *size)
{
    uint32_t need = sizeof DEV + 1;
    if (!list || *size < need) { *size = need; return list ? SAR_BUFFER_TOO_SMALL : 0; }
    memcpy(list, DEV "\0", need);
    *size = need;
    return 0;
}

/* ---- devices (0 = OK, except the counts) ---- */
EXPORT int GetDevs(unsigned char *devs) { memcpy(devs, DEV "\0", sizeof DEV + 1); return 1; }
EXPORT int ListHW(char *name) { strcpy(name, DEV); return 1; }
EXPORT int ListHWByDll(const uint16_t *dll, unsigned char *devs) { memcpy(devs, DEV "\0", sizeof DEV + 1); return 0; }

EXPORT int ConnectDevByDll(const char *dev, const uint16_t *dll, void **h)
{
    if (!dev || strncmp(dev, DEV, sizeof DEV - 1) || !dev_init()) return SAR_FAIL;
    *h = calloc(1, sizeof(dev_t_));
    return 0;
}

EXPORT int DisconnectDevAndRelease(void *h) { free(h); return 0; }

EXPORT int GetSerialID(void *h, char *out)
{
    size_t n;
    unsigned char *s = load("serial", &n);
    if (!s) return SAR_FAIL;
    memcpy(out, s, n + 1);
    free(s);
    return 0;
}

EXPORT int GetKeyContainerName(void *h, char *names, uint32_t *len)
{
    if (*len < sizeof CON + 1) return SAR_BUFFER_TOO_SMALL;
    memcpy(names, CON "\0", sizeof CON + 1);
    *len = sizeof CON + 1;
    return 0;
}

static int read_out(const char *name, unsigned char *out, uint32_t *len)
{
    size_t n;
    unsigned char *d = load(name, &n);
    if (!d) return SAR_FILE_NOT_EXIST;
    if (n > *len) { free(d); *len = n; return SAR_BUFFER_TOO_SMALL; }
    memcpy(out, d, n);
    *len = n;
    free(d);
    return 0;
}

static int con_ok(const char *con) { return !con || !*con || !strcmp(con, CON); }

EXPORT int ReadCertFromUKey(void *h, const char *con, unsigned char *cert, uint32_t *len)
{
    return con_ok(con) ? read_out("sign.cer", cert, len) : SAR_FAIL;
}

static const char *file_name(uint32_t id) { static char n[24]; snprintf(n, sizeof n, "file%u", id); return n; }

EXPORT int GetFileSizeFromUKey(void *h, uint32_t id, uint32_t *len)
{
    struct stat st;
    if (stat(path(file_name(id)), &st)) return SAR_FILE_NOT_EXIST;
    *len = st.st_size;
    return 0;
}

EXPORT int ReadCommonFileFromUKey(void *h, uint32_t id, unsigned char *d, uint32_t *len) { return read_out(file_name(id), d, len); }
EXPORT int WriteCommonFileToUKey(void *h, uint32_t id, const unsigned char *d, uint32_t len) { return save(file_name(id), d, len); }

/* ---- user PIN: PIN_TRIES wrong entries lock it; a right one logs the handle in ---- */
static int pin_check(dev_t_ *d, const char *pin, uint32_t *retry, char *stored)
{
    size_t n;
    int left = 0;
    unsigned char *s = load("pin", &n);
    if (!s) return SAR_FAIL;
    sscanf((char *)s, "%63s %d", stored, &left);
    free(s);
    if (left <= 0) { *retry = 0; return SAR_PIN_LOCKED; }
    left = pin && !strcmp(pin, stored) ? PIN_TRIES : left - 1;
    {
        char b[80];
        snprintf(b, sizeof b, "%s %d", stored, left);
        save("pin", b, strlen(b));
    }
    *retry = left;
    if (left < PIN_TRIES) return left ? SAR_PIN_INCORRECT : SAR_PIN_LOCKED;
    d->login = 1;
    return 0;
}

EXPORT int VerifyUserPincode(void *h, const char *pin, uint32_t *retry)
{
    char stored[64];
    return pin_check(h, pin, retry, stored);
}

EXPORT int ChangeUserPincode(void *h, const char *oldPin, const char *newPin, uint32_t *retry)
{
    char stored[64], b[80];
    int r = pin_check(h, oldPin, retry, stored);
    if (r) return r;
    snprintf(b, sizeof b, "%s %d", newPin, PIN_TRIES);
    return save("pin", b, strlen(b));
}

/* ---- SM2/SM3 ---- */
size_t der_len(const unsigned char *p)
{
    size_t n = p[1], i, k;
    if (n < 0x80) return n + 2;
    for (k = n & 0x7f, n = 0, i = 0; i < k; i++) n = n << 8 | p[2 + i];
    return n + 2 + k;
}

EVP_PKEY *cert_key(const unsigned char *cert, size_t n)
{
    const unsigned char *p = cert;
    X509 *x = d2i_X509(NULL, &p, n);
    EVP_PKEY *k = x ? X509_get_pubkey(x) : NULL;
    X509_free(x);
    return k;
}

/* A key from a certificate, a SubjectPublicKeyInfo or a raw point (64 or 65 bytes). */
static EVP_PKEY *pub_key(const unsigned char *b, size_t n)
{
    const unsigned char *p = b;
    EVP_PKEY *k = cert_key(b, n);
    unsigned char pt[65] = { 4 };
    OSSL_PARAM ps[3];
    EVP_PKEY_CTX *c;
    if (k || (k = d2i_PUBKEY(NULL, &p, n))) return k;
    if (n != 64 && n != 65) return NULL;
    memcpy(pt + 65 - n, b, n);
    ps[0] = OSSL_PARAM_construct_utf8_string(OSSL_PKEY_PARAM_GROUP_NAME, "SM2", 0);
    ps[1] = OSSL_PARAM_construct_octet_string(OSSL_PKEY_PARAM_PUB_KEY, pt, 65);
    ps[2] = OSSL_PARAM_construct_end();
    c = EVP_PKEY_CTX_new_from_name(NULL, "SM2", NULL);
    if (EVP_PKEY_fromdata_init(c) <= 0 || EVP_PKEY_fromdata(c, &k, EVP_PKEY_PUBLIC_KEY, ps) <= 0) k = NULL;
    EVP_PKEY_CTX_free(c);
    return k;
}

/* A key from a raw 32-byte private scalar (the public point is derived), else from DER. */
static EVP_PKEY *pri_key(const unsigned char *d, size_t n)
{
    const unsigned char *p = d;
    EVP_PKEY *k = NULL;
    if (n == 32) {
        EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
        EC_POINT *pt = EC_POINT_new(g);
        BIGNUM *bn = BN_bin2bn(d, 32, NULL);
        unsigned char pub[65];
        OSSL_PARAM_BLD *b = OSSL_PARAM_BLD_new();
        OSSL_PARAM *ps;
        EVP_PKEY_CTX *c = EVP_PKEY_CTX_new_from_name(NULL, "SM2", NULL);
        EC_POINT_mul(g, pt, bn, NULL, NULL, NULL);
        EC_POINT_point2oct(g, pt, POINT_CONVERSION_UNCOMPRESSED, pub, 65, NULL);
        OSSL_PARAM_BLD_push_utf8_string(b, OSSL_PKEY_PARAM_GROUP_NAME, "SM2", 0);
        OSSL_PARAM_BLD_push_BN(b, OSSL_PKEY_PARAM_PRIV_KEY, bn);
        OSSL_PARAM_BLD_push_octet_string(b, OSSL_PKEY_PARAM_PUB_KEY, pub, 65);
        ps = OSSL_PARAM_BLD_to_param(b);
        if (EVP_PKEY_fromdata_init(c) <= 0 || EVP_PKEY_fromdata(c, &k, EVP_PKEY_KEYPAIR, ps) <= 0) k = NULL;
        OSSL_PARAM_free(ps); OSSL_PARAM_BLD_free(b); EVP_PKEY_CTX_free(c);
        BN_free(bn); EC_POINT_free(pt); EC_GROUP_free(g);
        return k;
    }
    return d2i_AutoPrivateKey(NULL, &p, n);
}

int sm3_zm(EVP_PKEY *k, const unsigned char *id, size_t idlen, const unsigned char *m, size_t n, unsigned char out[32])
{
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BIGNUM *v[4] = { BN_new(), BN_new(), BN_new(), BN_new() };
    unsigned char b[32], pub[65], entl[2] = { idlen * 8 >> 8, idlen * 8 };
    size_t pl = 0;
    int i, ok;
    EVP_MD_CTX *c = EVP_MD_CTX_new();
    ok = EVP_PKEY_get_octet_string_param(k, OSSL_PKEY_PARAM_PUB_KEY, pub, sizeof pub, &pl) && pl == 65
        && EC_GROUP_get_curve(g, NULL, v[0], v[1], NULL)
        && EC_POINT_get_affine_coordinates(g, EC_GROUP_get0_generator(g), v[2], v[3], NULL);
    if (ok) {
        EVP_DigestInit(c, EVP_sm3());
        EVP_DigestUpdate(c, entl, 2);
        EVP_DigestUpdate(c, id, idlen);
        for (i = 0; i < 4; i++) { BN_bn2binpad(v[i], b, 32); EVP_DigestUpdate(c, b, 32); }
        EVP_DigestUpdate(c, pub + 1, 64);
        EVP_DigestFinal(c, b, NULL);
        EVP_DigestInit(c, EVP_sm3());
        EVP_DigestUpdate(c, b, 32);
        EVP_DigestUpdate(c, m, n);
        EVP_DigestFinal(c, out, NULL);
    }
    for (i = 0; i < 4; i++) BN_free(v[i]);
    EC_GROUP_free(g); EVP_MD_CTX_free(c);
    return ok;
}

static int sm2_sign(EVP_PKEY *k, const unsigned char *dg, size_t dglen, unsigned char *sig, uint32_t *siglen)
{
    EVP_PKEY_CTX *c = EVP_PKEY_CTX_new(k, NULL);
    size_t n = 80;
    unsigned char b[80];
    int ok = c && EVP_PKEY_sign_init(c) > 0 && EVP_PKEY_sign(c, b, &n, dg, dglen) > 0 && n <= *siglen;
    if (ok) { memcpy(sig, b, n); *siglen = n; }
    EVP_PKEY_CTX_free(c);
    return ok;
}

int sm2_verify(EVP_PKEY *k, const unsigned char *dg, size_t dglen, const unsigned char *sig, size_t siglen)
{
    EVP_PKEY_CTX *c = k ? EVP_PKEY_CTX_new(k, NULL) : NULL;
    int ok = c && EVP_PKEY_verify_init(c) > 0 && EVP_PKEY_verify(c, sig, siglen, dg, dglen) == 1;
    EVP_PKEY_CTX_free(c);
    return ok;
}

/* 1 = OK */
EXPORT int ComputeSM3(const unsigned char *cert, int ncert, const unsigned char *text, int n, unsigned char *hash)
{
    EVP_PKEY *k = cert_key(cert, ncert);
    int ok = k && sm3_zm(k, (const unsigned char *)SM2_ID, 16, text, n, hash);
    EVP_PKEY_free(k);
    return ok;
}

/* 1 = valid; the DER signature carries its own length. */
EXPORT int VerifySM2Signature(const unsigned char *sig, const unsigned char *text, int n, const unsigned char *cert, int ncert)
{
    unsigned char h[32];
    EVP_PKEY *k = cert_key(cert, ncert);
    int ok = k && sig[0] == 0x30 && sm3_zm(k, (const unsigned char *)SM2_ID, 16, text, n, h)
        && sm2_verify(k, h, 32, sig, der_len(sig));
    EVP_PKEY_free(k);
    return ok;
}

/* 0 = OK */
EXPORT int SM3Hash_Gmssl_bykey(const unsigned char *pub, int npub, const unsigned char *pri, int npri,
    const unsigned char *id, int nid, const unsigned char *text, int n, unsigned char *hash, uint32_t *hlen)
{
    EVP_PKEY *k = pub_key(pub, npub);
    int ok = k && *hlen >= 32 && sm3_zm(k, id, nid, text, n, hash);
    EVP_PKEY_free(k);
    if (!ok) return SAR_FAIL;
    *hlen = 32;
    return 0;
}

/* 1 = OK */
EXPORT int SM2Sign_Gmssl_bykey_pretreated(const unsigned char *pri, int npri, const unsigned char *hash, uint32_t hlen,
    unsigned char *sig, uint32_t *siglen)
{
    EVP_PKEY *k = pri_key(pri, npri);
    int ok = k && sm2_sign(k, hash, hlen, sig, siglen);
    EVP_PKEY_free(k);
    return ok;
}

EXPORT int SM2Verify_Gmssl_byCert_pretreated(const unsigned char *cert, int ncert, const unsigned char *hash, uint32_t hlen,
    const unsigned char *sig, uint32_t *siglen)
{
    EVP_PKEY *k = cert_key(cert, ncert);
    int ok = sm2_verify(k, hash, hlen, sig, *siglen);
    EVP_PKEY_free(k);
    return ok;
}

/* ---- signing on the key (0 = OK; the handle must have verified the user PIN) ---- */
EXPORT int ComputeSM2Sign(void *h, const char *con, const unsigned char *hash, uint32_t hlen, unsigned char *sig, uint32_t *siglen)
{
    EVP_PKEY *k;
    int ok;
    if (!((dev_t_ *)h)->login) return SAR_NOT_LOGGED_IN;
    if (!con_ok(con) || !(k = dev_key())) return SAR_FAIL;
    ok = sm2_sign(k, hash, hlen, sig, siglen);
    EVP_PKEY_free(k);
    return ok ? 0 : SAR_FAIL;
}

/* Signs a 32-byte digest into an SKF ECCSIGNATUREBLOB: r and s right-aligned in 64 bytes each. */
EXPORT int ComputeSM2Signature(void *h, const char *con, const unsigned char *hash, unsigned char *sig, uint32_t *siglen)
{
    unsigned char der[80];
    const unsigned char *p = der;
    uint32_t n = sizeof der;
    int r = *siglen < 128 ? SAR_BUFFER_TOO_SMALL : ComputeSM2Sign(h, con, hash, 32, der, &n);
    ECDSA_SIG *s = r ? NULL : d2i_ECDSA_SIG(NULL, &p, n);
    if (!s) return r ? r : SAR_FAIL;
    memset(sig, 0, 128);
    BN_bn2binpad(ECDSA_SIG_get0_r(s), sig + 32, 32);
    BN_bn2binpad(ECDSA_SIG_get0_s(s), sig + 96, 32);
    *siglen = 128;
    ECDSA_SIG_free(s);
    return 0;
}

/* An ECCSIGNATUREBLOB (128 bytes) or r||s (64) to DER; DER stays as it is. */
int sig_der(const unsigned char *sig, int n, unsigned char **der)
{
    int k = n / 2, m;
    ECDSA_SIG *s;
    if (n != 128 && n != 64) { *der = OPENSSL_memdup(sig, n); return n; }
    s = ECDSA_SIG_new();
    ECDSA_SIG_set0(s, BN_bin2bn(sig, k, NULL), BN_bin2bn(sig + k, k, NULL));
    *der = NULL;
    m = i2d_ECDSA_SIG(s, der);
    ECDSA_SIG_free(s);
    return m;
}

/* ---- certificate request and installation (0 = OK); the strings come as UTF-16 ---- */
static char *utf8(const uint16_t *w)
{
    char *s = malloc(4096), *o = s;
    for (; w && *w && o - s < 4090; w++) {
        if (*w < 0x80) *o++ = *w;
        else if (*w < 0x800) { *o++ = 0xC0 | *w >> 6; *o++ = 0x80 | (*w & 0x3F); }
        else { *o++ = 0xE0 | *w >> 12; *o++ = 0x80 | (*w >> 6 & 0x3F); *o++ = 0x80 | (*w & 0x3F); }
    }
    *o = 0;
    return s;
}

EXPORT int CreateRequestCSR(const uint16_t *csp, int alg, const uint16_t *subject, char *con, char *csr, uint32_t *len)
{
    EVP_PKEY *k;
    X509_REQ *rq;
    char *dn = utf8(subject);
    unsigned char *der = NULL;
    int n = 0;
    if (!dev_init() || !(k = dev_key())) { free(dn); return SAR_FAIL; }
    rq = X509_REQ_new();
    add_name(X509_REQ_get_subject_name(rq), dn);
    X509_REQ_set_pubkey(rq, k);
    if (sign_sm2(NULL, rq, k) && (n = i2d_X509_REQ(rq, &der)) > 0) {
        *len = EVP_EncodeBlock((unsigned char *)csr, der, n);
        strcpy(con, CON);
    }
    OPENSSL_free(der); X509_REQ_free(rq); EVP_PKEY_free(k); free(dn);
    return n > 0 ? 0 : SAR_FAIL;
}

/* The certificate (Base64 or PEM) must hold the key's own public key. */
EXPORT int InstallCertOffLine(const uint16_t *csp, const uint16_t *con, int alg, const uint16_t *cert)
{
    char *b64 = utf8(cert), *s, *o;
    unsigned char der[4096];
    const unsigned char *p = der;
    int n, r = SAR_FAIL;
    X509 *x;
    EVP_PKEY *k = dev_key();
    for (s = o = b64; *s; s++)
        if (*s == '-') { while (*s && *s != '\n') s++; if (!*s) break; }
        else if (*s > ' ') *o++ = *s;
    *o = 0;
    n = EVP_DecodeBlock(der, (unsigned char *)b64, strlen(b64));
    x = n > 0 ? d2i_X509(NULL, &p, n) : NULL;
    if (x && k && EVP_PKEY_eq(X509_get0_pubkey(x), k) == 1) {
        unsigned char *d = NULL;
        n = i2d_X509(x, &d);
        r = save("sign.cer", d, n);
        OPENSSL_free(d);
    }
    X509_free(x); EVP_PKEY_free(k); free(b64);
    return r;
}
