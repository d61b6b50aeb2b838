/* Stand-in for ElectronicSeal.dll, the GA3 e-seal card library that 009's Ga3CardApi declares.
 * One card, emulated by a folder ($ELECTRONICSEAL_DIR, default ElectronicSeal/ beside this library),
 * made on first use: key.pem (SM2), cert.pem (issued by stubs/TestCA), seal.png, seal.conf (the seal's
 * info, one "field=value" a line), pin (default 123456) and retry (tries left). SM2/SM3 by OpenSSL 3.
 * A file "removed" in the folder stands for the card pulled out: the device list comes back empty.
 * Nothing goes to the network: the verify and timestamp URLs are not called. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <stddef.h>
#include <time.h>
#include <sys/stat.h>
#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/obj_mac.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

typedef uint32_t u32;
typedef unsigned char byte;
#define E_CARD 0xE0170001u      /* card state missing or unreadable */
#define E_PARAM 0xE0170002u
#define E_DEVICES 0xE0170027u   /* more than one card */
#define E_DIGEST 0xE0170032u    /* digest differs from the signed one */
#define E_SIGN 0xE0170033u      /* signature does not verify */
#define E_PIN 0xE0170044u       /* wrong PIN */
#define E_LOCKED 0xE0170045u    /* no tries left */
#define E_LOGIN 0xE0170046u     /* PIN not verified */
#define TRIES 6

/* The layouts Mono marshals (Ga3CardApi): Pack 4 matches C's natural alignment here. */
typedef struct { u32 dwVersion; char szUID[17]; int32_t bPinBoardSupport, bViewSupport; } DEVICE_INFO;
typedef struct {
    u32 dwVersion; byte pbCert[1500]; u32 dwCertLen; char szVersion[3], szSubject[256], szSubjectOrg[256], szIssuer[256],
        szSerialNumber[64], szAlg[10], timeStart[30], timeEnd[30]; byte pbPubKey[64]; char szSeID[128],
        szApprovalCompanyCode[13], szApprovalTime[30], szProductCompanyCode[20], szSealCertSn[64], szUserCompanyCode[20];
    byte szPicHash[32]; char szBackupStatus[3], szNameID[54], szStoreType[3], szIndex[23];
} CERT_INFO;
#pragma pack(push, 1)
typedef struct {
    u32 dwVersion; byte szSealData[200], pbOrignDataHash[32], pbDocAttr[256], pbSignCert[1500]; char szAlg[12];
    byte pbSign1[64]; char szTime[100]; byte pbSign2[1500];
} SIGNATURE_INFO;
#pragma pack(pop)
typedef struct {
    u32 dwVersion; char szSealID[10], szIssureID[10], szSealSerial[23], szSealName[161], szUserCompanyNameChs[121],
        szUserCompanyNameEng[121], szApprovalCompanyNameChs[121], szProductCompanyNameChs[121], szSealTypeCode[3], szProductDate[9];
    byte pbPicCompress[65535]; u32 dwPicCompressLen; char szPicType[10]; u32 dwPictureWidth, dwPictureHeight;
    char szStateCode[2], szApprovalCompanyCode[13], szProductCompanyCode[18], szOperator[31], szOperatorID[19],
        szApprovalDate[9], szPersonName[31], szPersonIdentity[19], szSocialCredit[19], szCompanyType[3], szSealSpec[11],
        szDepartment[21], szPosition[11];
    byte pbExtension[5][200];
} VERIFY_INFO;
_Static_assert(sizeof(DEVICE_INFO) == 32 && sizeof(CERT_INFO) == 2868 && sizeof(SIGNATURE_INFO) == 3668
               && sizeof(VERIFY_INFO) == 67472, "sizes Mono marshals");

#define F(m) { #m, offsetof(VERIFY_INFO, m), sizeof(((VERIFY_INFO *)0)->m) }
static const struct { const char *name; size_t off, len; } sealFields[] = {
    F(szSealID), F(szSealSerial), F(szSealName), F(szUserCompanyNameChs), F(szApprovalCompanyNameChs), F(szSealTypeCode),
    F(szProductDate), F(szApprovalDate), F(szPersonName), F(szSocialCredit), F(szSealSpec) };
static const char defaultConf[] =
    "szSeID=4401000000001\nszSealID=44010001\nszSealSerial=4401000000001\nszSealName=测试单位合同专用章\n"
    "szSealTypeCode=02\nszUserCompanyNameChs=测试单位\nszApprovalCompanyNameChs=测试市公安局\nszProductDate=20261201\n"
    "szApprovalDate=20261130\nszPersonName=张三\nszSocialCredit=91440100TEST00001X\nszSealSpec=40/40\n";
static const char distId[] = "1234567812345678";

static char dir[4096];
static EVP_PKEY *key;
static X509 *cert;
static int login;
static char *devices[] = { "ESEAL-0000000001" };

static const char *at(const char *name)
{
    static char path[4200];
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return path;
}

/* Reads a whole file (NUL-terminated); NULL when missing. */
static byte *load(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    byte *b = malloc(n + 1);
    fseek(f, 0, SEEK_SET);
    n = fread(b, 1, n, f);
    b[n] = 0;
    fclose(f);
    if (len) *len = n;
    return b;
}

static int save(const char *name, const void *data, size_t len)
{
    FILE *f = fopen(at(name), "wb");
    if (!f) return 0;
    int ok = fwrite(data, 1, len, f) == len;
    return fclose(f) == 0 && ok;
}

/* The value of one "field=value" line of seal.conf, cut to n bytes with its NUL. */
static void conf(const char *field, char *out, size_t n)
{
    char *text = (char *)load(at("seal.conf"), NULL), *p = text;
    size_t k = strlen(field);
    for (; p && *p; p = strchr(p, '\n') ? strchr(p, '\n') + 1 : p + strlen(p))
        if (!strncmp(p, field, k) && p[k] == '=') {
            snprintf(out, n, "%.*s", (int)strcspn(p + k + 1, "\r\n"), p + k + 1);
            break;
        }
    free(text);
}

/* A new card: SM2 key, certificate from the test CA (SM3withSM2, distid 1234567812345678), picture, seal info, PIN. */
static int make_card(void)
{
    FILE *f;
    EVP_PKEY *caKey = NULL;
    X509 *ca = NULL;
    if ((f = fopen(SRCDIR "/../TestCA/ca.key.pem", "r"))) { caKey = PEM_read_PrivateKey(f, NULL, NULL, NULL); fclose(f); }
    if ((f = fopen(SRCDIR "/../TestCA/ca.crt.pem", "r"))) { ca = PEM_read_X509(f, NULL, NULL, NULL); fclose(f); }
    EVP_PKEY *k = EVP_PKEY_Q_keygen(NULL, NULL, "SM2");
    X509 *x = X509_new();
    EVP_MD_CTX *mc = EVP_MD_CTX_new();
    EVP_PKEY_CTX *pc = caKey ? EVP_PKEY_CTX_new(caKey, NULL) : NULL;
    X509_NAME *name = X509_get_subject_name(x);
    X509_set_version(x, 2);
    ASN1_INTEGER_set_uint64(X509_get_serialNumber(x), (uint64_t)time(NULL));
    X509_gmtime_adj(X509_getm_notBefore(x), -86400);
    X509_gmtime_adj(X509_getm_notAfter(x), 3650L * 86400);
    X509_NAME_add_entry_by_txt(name, "C", MBSTRING_UTF8, (byte *)"CN", -1, -1, 0);
    X509_NAME_add_entry_by_txt(name, "O", MBSTRING_UTF8, (byte *)"测试单位", -1, -1, 0);
    X509_NAME_add_entry_by_txt(name, "CN", MBSTRING_UTF8, (byte *)"测试单位合同专用章", -1, -1, 0);
    int ok = ca && pc && k && X509_set_issuer_name(x, X509_get_subject_name(ca)) && X509_set_pubkey(x, k)
        && EVP_PKEY_CTX_set1_id(pc, distId, 16) > 0 && (EVP_MD_CTX_set_pkey_ctx(mc, pc), 1)
        && EVP_DigestSignInit(mc, NULL, EVP_sm3(), NULL, caKey) > 0 && X509_sign_ctx(x, mc) > 0;
    size_t picLen;
    byte *pic = load(SRCDIR "/seal.png", &picLen);
    mkdir(dir, 0755);
    if (ok && pic && (f = fopen(at("key.pem"), "w"))) {
        ok = PEM_write_PrivateKey(f, k, NULL, NULL, 0, NULL, NULL);
        fclose(f);
        if (ok && (f = fopen(at("cert.pem"), "w"))) { ok = PEM_write_X509(f, x); fclose(f); }
        ok = ok && save("seal.png", pic, picLen) && save("seal.conf", defaultConf, strlen(defaultConf))
            && save("pin", "123456\n", 7) && save("retry", "6\n", 2);
    } else ok = 0;
    free(pic);
    EVP_MD_CTX_free(mc);
    EVP_PKEY_CTX_free(pc);
    X509_free(x);
    X509_free(ca);
    EVP_PKEY_free(k);
    EVP_PKEY_free(caKey);
    return ok;
}

/* Public key as x||y (64 bytes). */
static int pubkey(EVP_PKEY *k, byte xy[64])
{
    byte b[65];
    size_t n = 0;
    if (!EVP_PKEY_get_octet_string_param(k, OSSL_PKEY_PARAM_PUB_KEY, b, sizeof b, &n) || n != 65) return 0;
    memcpy(xy, b + 1, 64);
    return 1;
}

/* e = SM3(Z || M), Z = SM3(ENTL || ID || a || b || xG || yG || xA || yA) (GB/T 32918). */
static void digest(const byte xy[64], const byte *m, size_t n, byte e[32])
{
    byte buf[2 + 16 + 128 + 64], z[32];
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_sm2);
    BIGNUM *a = BN_new(), *b = BN_new(), *x = BN_new(), *y = BN_new();
    EC_GROUP_get_curve(g, NULL, a, b, NULL);
    EC_POINT_get_affine_coordinates(g, EC_GROUP_get0_generator(g), x, y, NULL);
    buf[0] = 0;
    buf[1] = 16 * 8;
    memcpy(buf + 2, distId, 16);
    BN_bn2binpad(a, buf + 18, 32);
    BN_bn2binpad(b, buf + 50, 32);
    BN_bn2binpad(x, buf + 82, 32);
    BN_bn2binpad(y, buf + 114, 32);
    memcpy(buf + 146, xy, 64);
    EVP_Digest(buf, sizeof buf, z, NULL, EVP_sm3(), NULL);
    EVP_MD_CTX *c = EVP_MD_CTX_new();
    EVP_DigestInit_ex(c, EVP_sm3(), NULL);
    EVP_DigestUpdate(c, z, 32);
    EVP_DigestUpdate(c, m, n);
    EVP_DigestFinal_ex(c, e, NULL);
    EVP_MD_CTX_free(c);
    BN_free(a); BN_free(b); BN_free(x); BN_free(y);
    EC_GROUP_free(g);
}

static void when(const ASN1_TIME *t, char *out, size_t n)
{
    struct tm tm;
    if (ASN1_TIME_to_tm(t, &tm)) strftime(out, n, "%Y-%m-%d %H:%M:%S", &tm);
}

static void name_text(const X509_NAME *nm, char *out, int n)
{
    BIO *b = BIO_new(BIO_s_mem());
    X509_NAME_print_ex(b, nm, 0, XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB);
    int len = BIO_read(b, out, n - 1);
    out[len > 0 ? len : 0] = 0;
    BIO_free(b);
}

static int cert_pem(X509 *x, byte *out, int n)
{
    BIO *b = BIO_new(BIO_s_mem());
    PEM_write_bio_X509(b, x);
    int len = BIO_pending(b) < n ? BIO_read(b, out, n) : -1;
    BIO_free(b);
    return len;
}

u32 EPS_Initialize(u32 flags)
{
    const char *env = getenv("ELECTRONICSEAL_DIR");
    Dl_info info;
    if (env && *env) snprintf(dir, sizeof dir, "%s", env);
    else if (dladdr((void *)EPS_Initialize, &info) && strrchr(info.dli_fname, '/'))
        snprintf(dir, sizeof dir, "%.*s/ElectronicSeal", (int)(strrchr(info.dli_fname, '/') - info.dli_fname), info.dli_fname);
    else snprintf(dir, sizeof dir, "ElectronicSeal");
    FILE *f = fopen(at("key.pem"), "r");
    if (!f && !make_card()) return E_CARD;
    if (f) fclose(f);
    EVP_PKEY_free(key);
    X509_free(cert);
    key = NULL; cert = NULL; login = 0;
    if ((f = fopen(at("key.pem"), "r"))) { key = PEM_read_PrivateKey(f, NULL, NULL, NULL); fclose(f); }
    if ((f = fopen(at("cert.pem"), "r"))) { cert = PEM_read_X509(f, NULL, NULL, NULL); fclose(f); }
    return key && cert ? 0 : E_CARD;
}

u32 EPS_Finalize(u32 flags)
{
    EVP_PKEY_free(key);
    X509_free(cert);
    key = NULL; cert = NULL; login = 0;
    return 0;
}

u32 EPS_GetDeviceList(char ***list, u32 *count, u32 flags)
{
    struct stat st;
    if (!key) return E_CARD;
    *count = stat(at("removed"), &st) ? 1 : 0;
    *list = *count ? devices : NULL;
    return 0;
}

u32 EPS_GetDeviceInfo(const char *device, DEVICE_INFO *info, u32 flags)
{
    if (!key) return E_CARD;
    memset(info, 0, sizeof *info);
    info->dwVersion = 1;
    snprintf(info->szUID, sizeof info->szUID, "%s", devices[0]);
    return 0;
}

u32 EPS_GetCertInfo(const char *device, CERT_INFO *info, u32 flags)
{
    if (!key) return E_CARD;
    memset(info, 0, sizeof *info);
    info->dwVersion = 1;
    int len = cert_pem(cert, info->pbCert, sizeof info->pbCert - 1);
    if (len < 0 || !pubkey(key, info->pbPubKey)) return E_CARD;
    info->dwCertLen = len;
    strcpy(info->szVersion, "V3");
    name_text(X509_get_subject_name(cert), info->szSubject, sizeof info->szSubject);
    name_text(X509_get_issuer_name(cert), info->szIssuer, sizeof info->szIssuer);
    BIGNUM *sn = ASN1_INTEGER_to_BN(X509_get0_serialNumber(cert), NULL);
    char *hex = BN_bn2hex(sn);
    snprintf(info->szSerialNumber, sizeof info->szSerialNumber, "%s", hex);
    OPENSSL_free(hex);
    BN_free(sn);
    strcpy(info->szAlg, "SM2");
    when(X509_get0_notBefore(cert), info->timeStart, sizeof info->timeStart);
    when(X509_get0_notAfter(cert), info->timeEnd, sizeof info->timeEnd);
    conf("szSeID", info->szSeID, sizeof info->szSeID);
    return 0;
}

/* The seal's info from the card's seal.conf and seal.png (no server is asked). */
u32 EPS_SealVerify(const char *url, const char *device, VERIFY_INFO *info, int32_t *ok, void *cb, void *param, u32 flags)
{
    size_t n;
    byte *pic;
    if (!key || !(pic = load(at("seal.png"), &n))) return E_CARD;
    memset(info, 0, sizeof *info);
    info->dwVersion = 1;
    for (size_t i = 0; i < sizeof sealFields / sizeof *sealFields; i++)
        conf(sealFields[i].name, (char *)info + sealFields[i].off, sealFields[i].len);
    info->dwPicCompressLen = n < sizeof info->pbPicCompress ? n : sizeof info->pbPicCompress;
    memcpy(info->pbPicCompress, pic, info->dwPicCompressLen);
    strcpy(info->szPicType, "png");
    if (n >= 24) {   /* PNG IHDR width and height, big-endian */
        info->dwPictureWidth = (u32)pic[16] << 24 | pic[17] << 16 | pic[18] << 8 | pic[19];
        info->dwPictureHeight = (u32)pic[20] << 24 | pic[21] << 16 | pic[22] << 8 | pic[23];
    }
    free(pic);
    *ok = 1;
    return 0;
}

u32 EPS_VerifyPIN(const char *device, const char *pin, u32 *retry, u32 flags)
{
    if (!key) return E_CARD;
    if (!pin) return E_PARAM;   /* no PIN pad on this card */
    byte *tries = load(at("retry"), NULL), *right = load(at("pin"), NULL);
    int left = tries ? atoi((char *)tries) : 0;
    int match = right && strlen(pin) == strcspn((char *)right, "\r\n") && !strncmp((char *)right, pin, strlen(pin));
    free(tries);
    free(right);
    if (left <= 0) { if (retry) *retry = 0; return E_LOCKED; }
    left = match ? TRIES : left - 1;
    char text[16];
    save("retry", text, snprintf(text, sizeof text, "%d\n", left));
    if (retry) *retry = left;
    login = match;
    return match ? 0 : E_PIN;
}

u32 EPS_ReadExtFile(const char *device, u32 file, u32 offset, byte *data, u32 len, u32 flags)
{
    char name[16];
    if (!key) return E_CARD;
    memset(data, 0, len);
    snprintf(name, sizeof name, "ext%u", file);
    FILE *f = fopen(at(name), "rb");
    if (f) {
        if (!fseek(f, offset, SEEK_SET)) len = fread(data, 1, len, f);
        fclose(f);
    }
    return 0;
}

/* SM3 with the Z of the key in certInfo (or the card's key when none is given). */
u32 EPS_Digest(const byte *data, u32 len, byte *out, u32 *outLen, const CERT_INFO *certInfo, const char *docAttr, u32 flags)
{
    byte xy[64];
    if (!outLen || *outLen < 32) return E_PARAM;
    if (certInfo) memcpy(xy, certInfo->pbPubKey, 64);
    else if (!key || !pubkey(key, xy)) return E_CARD;
    digest(xy, data, len, out);
    *outLen = 32;
    return 0;
}

u32 EPS_Sign(const char *tsUrl, const char *device, const byte *doc, u32 len, const char *docAttr, SIGNATURE_INFO *info,
             void *cb, void *param, u32 flags)
{
    byte xy[64], der[80];
    size_t derLen = sizeof der;
    if (!key) return E_CARD;
    if (!login) return E_LOGIN;
    memset(info, 0, sizeof *info);
    info->dwVersion = 1;
    conf("szSeID", (char *)info->szSealData, sizeof info->szSealData);
    if (!pubkey(key, xy) || cert_pem(cert, info->pbSignCert, sizeof info->pbSignCert - 1) < 0) return E_CARD;
    digest(xy, doc, len, info->pbOrignDataHash);
    if (docAttr) snprintf((char *)info->pbDocAttr, sizeof info->pbDocAttr, "%s", docAttr);
    strcpy(info->szAlg, "SM3withSM2");
    EVP_PKEY_CTX *c = EVP_PKEY_CTX_new(key, NULL);
    int ok = EVP_PKEY_sign_init(c) > 0 && EVP_PKEY_sign(c, der, &derLen, info->pbOrignDataHash, 32) > 0;
    EVP_PKEY_CTX_free(c);
    const byte *p = der;
    ECDSA_SIG *sig = ok ? d2i_ECDSA_SIG(NULL, &p, derLen) : NULL;
    if (!sig) return E_SIGN;
    BN_bn2binpad(ECDSA_SIG_get0_r(sig), info->pbSign1, 32);
    BN_bn2binpad(ECDSA_SIG_get0_s(sig), info->pbSign1 + 32, 32);
    ECDSA_SIG_free(sig);
    time_t now = time(NULL);
    strftime(info->szTime, sizeof info->szTime, "%Y-%m-%d %H:%M:%S", localtime(&now));
    return 0;
}

/* Checks pbSign1 over pbOrignDataHash with the key of pbSignCert. */
u32 EPS_VerifySignature(const SIGNATURE_INFO *info, int32_t *valid, void *cb, void *param, u32 flags)
{
    BIO *b = BIO_new_mem_buf(info->pbSignCert, strnlen((const char *)info->pbSignCert, sizeof info->pbSignCert));
    X509 *x = PEM_read_bio_X509(b, NULL, NULL, NULL);
    ECDSA_SIG *sig = ECDSA_SIG_new();
    byte *der = NULL;
    ECDSA_SIG_set0(sig, BN_bin2bn(info->pbSign1, 32, NULL), BN_bin2bn(info->pbSign1 + 32, 32, NULL));
    int derLen = i2d_ECDSA_SIG(sig, &der);
    EVP_PKEY_CTX *c = x ? EVP_PKEY_CTX_new(X509_get0_pubkey(x), NULL) : NULL;
    *valid = c && derLen > 0 && EVP_PKEY_verify_init(c) > 0 && EVP_PKEY_verify(c, der, derLen, info->pbOrignDataHash, 32) == 1;
    EVP_PKEY_CTX_free(c);
    OPENSSL_free(der);
    ECDSA_SIG_free(sig);
    X509_free(x);
    BIO_free(b);
    return *valid ? 0 : E_SIGN;
}

/* Mono frees the returned string with free(): hand back a malloc'd copy. */
char *EPS_GetLastErrString(u32 code)
{
    const char *text;
    char buf[64];
    switch (code) {
    case 0: text = "成功"; break;
    case E_CARD: text = "电子印章卡状态无法读取"; break;
    case E_PARAM: text = "参数错误"; break;
    case E_DEVICES: text = "插入了多个电子印章设备"; break;
    case E_DIGEST: text = "原文摘要不一致，数据已被修改"; break;
    case E_SIGN: text = "签名验证失败"; break;
    case E_PIN: text = "PIN码错误"; break;
    case E_LOCKED: text = "PIN码已锁定"; break;
    case E_LOGIN: text = "未验证PIN码"; break;
    default: snprintf(buf, sizeof buf, "未知错误 0x%08X", code); text = buf;
    }
    return strdup(text);
}
