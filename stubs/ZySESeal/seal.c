/* Stand-in for ZySESeal.dll, part 2: the GM/T 0031 seal codec, XML <-> DER, as the managed classes
 * in 006_Zalriza/src/Zalriza/SESeal/asn1/ read it and with the element names of their ToXML
 * methods and of SESealOper.GetSealInfoDataFormat. Booleans: nonzero = OK. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/asn1t.h>
#include <openssl/x509.h>
#include <libxml/parser.h>
#include <libxml/tree.h>
#include "zyseseal.h"

#define OID_SM2SM3 "1.2.156.10197.1.501"
#define OID_SHA1RSA "1.2.840.113549.1.1.5"

/* SES_Header ::= SEQUENCE { id IA5String, version INTEGER, vid IA5String } */
typedef struct { ASN1_IA5STRING *id; ASN1_INTEGER *ver; ASN1_IA5STRING *vid; } SES_HEADER;
/* SES_ESPropertyInfo ::= SEQUENCE { type INTEGER, name UTF8String, certList SEQUENCE OF OCTET STRING,
 *   createDate, validStart, validEnd UTCTime } */
typedef struct { ASN1_INTEGER *type; ASN1_UTF8STRING *name; STACK_OF(ASN1_UTF8STRING) *certs;
    ASN1_UTCTIME *create, *start, *end; } SES_PROP;
/* SES_ESPictrueInfo ::= SEQUENCE { type IA5String, data OCTET STRING, width INTEGER, height INTEGER } */
typedef struct { ASN1_IA5STRING *type; ASN1_OCTET_STRING *data; ASN1_INTEGER *w, *h; } SES_PIC;
/* SES_SealInfo ::= SEQUENCE { header, esID IA5String, property, picture, extDatas OCTET STRING } */
typedef struct { SES_HEADER *hdr; ASN1_IA5STRING *esid; SES_PROP *prop; SES_PIC *pic; ASN1_OCTET_STRING *ext; } SES_INFO;
/* SES_SignInfo ::= SEQUENCE { cert OCTET STRING, signatureAlgorithm OID, signData BIT STRING } */
typedef struct { ASN1_OCTET_STRING *cert; ASN1_OBJECT *alg; ASN1_BIT_STRING *sig; } SES_SIGNINFO;
/* SESeal ::= SEQUENCE { esealInfo, signInfo } */
typedef struct { SES_INFO *info; SES_SIGNINFO *sign; } SES_SEAL;
/* TBS_Sign ::= SEQUENCE { version INTEGER, eseal SESeal, timeInfo BIT STRING, dataHash BIT STRING,
 *   propertyInfo IA5String, cert OCTET STRING, signatureAlgorithm OID } */
typedef struct { ASN1_INTEGER *ver; SES_SEAL *seal; ASN1_BIT_STRING *time, *hash; ASN1_IA5STRING *prop;
    ASN1_OCTET_STRING *cert; ASN1_OBJECT *alg; } TBS_SIGN;
/* SES_Signature ::= SEQUENCE { toSign TBS_Sign, signature BIT STRING } */
typedef struct { TBS_SIGN *tbs; ASN1_BIT_STRING *sig; } SES_SIGNATURE;

ASN1_SEQUENCE(SES_HEADER) = { ASN1_SIMPLE(SES_HEADER, id, ASN1_IA5STRING), ASN1_SIMPLE(SES_HEADER, ver, ASN1_INTEGER),
    ASN1_SIMPLE(SES_HEADER, vid, ASN1_IA5STRING) } ASN1_SEQUENCE_END(SES_HEADER)
ASN1_SEQUENCE(SES_PROP) = { ASN1_SIMPLE(SES_PROP, type, ASN1_INTEGER), ASN1_SIMPLE(SES_PROP, name, ASN1_UTF8STRING),
    ASN1_SEQUENCE_OF(SES_PROP, certs, ASN1_OCTET_STRING), ASN1_SIMPLE(SES_PROP, create, ASN1_UTCTIME),
    ASN1_SIMPLE(SES_PROP, start, ASN1_UTCTIME), ASN1_SIMPLE(SES_PROP, end, ASN1_UTCTIME) } ASN1_SEQUENCE_END(SES_PROP)
ASN1_SEQUENCE(SES_PIC) = { ASN1_SIMPLE(SES_PIC, type, ASN1_IA5STRING), ASN1_SIMPLE(SES_PIC, data, ASN1_OCTET_STRING),
    ASN1_SIMPLE(SES_PIC, w, ASN1_INTEGER), ASN1_SIMPLE(SES_PIC, h, ASN1_INTEGER) } ASN1_SEQUENCE_END(SES_PIC)
ASN1_SEQUENCE(SES_INFO) = { ASN1_SIMPLE(SES_INFO, hdr, SES_HEADER), ASN1_SIMPLE(SES_INFO, esid, ASN1_IA5STRING),
    ASN1_SIMPLE(SES_INFO, prop, SES_PROP), ASN1_SIMPLE(SES_INFO, pic, SES_PIC),
    ASN1_SIMPLE(SES_INFO, ext, ASN1_OCTET_STRING) } ASN1_SEQUENCE_END(SES_INFO)
ASN1_SEQUENCE(SES_SIGNINFO) = { ASN1_SIMPLE(SES_SIGNINFO, cert, ASN1_OCTET_STRING), ASN1_SIMPLE(SES_SIGNINFO, alg, ASN1_OBJECT),
    ASN1_SIMPLE(SES_SIGNINFO, sig, ASN1_BIT_STRING) } ASN1_SEQUENCE_END(SES_SIGNINFO)
ASN1_SEQUENCE(SES_SEAL) = { ASN1_SIMPLE(SES_SEAL, info, SES_INFO), ASN1_SIMPLE(SES_SEAL, sign, SES_SIGNINFO) } ASN1_SEQUENCE_END(SES_SEAL)
ASN1_SEQUENCE(TBS_SIGN) = { ASN1_SIMPLE(TBS_SIGN, ver, ASN1_INTEGER), ASN1_SIMPLE(TBS_SIGN, seal, SES_SEAL),
    ASN1_SIMPLE(TBS_SIGN, time, ASN1_BIT_STRING), ASN1_SIMPLE(TBS_SIGN, hash, ASN1_BIT_STRING),
    ASN1_SIMPLE(TBS_SIGN, prop, ASN1_IA5STRING), ASN1_SIMPLE(TBS_SIGN, cert, ASN1_OCTET_STRING),
    ASN1_SIMPLE(TBS_SIGN, alg, ASN1_OBJECT) } ASN1_SEQUENCE_END(TBS_SIGN)
ASN1_SEQUENCE(SES_SIGNATURE) = { ASN1_SIMPLE(SES_SIGNATURE, tbs, TBS_SIGN),
    ASN1_SIMPLE(SES_SIGNATURE, sig, ASN1_BIT_STRING) } ASN1_SEQUENCE_END(SES_SIGNATURE)
IMPLEMENT_ASN1_FUNCTIONS(SES_INFO)
IMPLEMENT_ASN1_FUNCTIONS(SES_SEAL)
IMPLEMENT_ASN1_FUNCTIONS(TBS_SIGN)
IMPLEMENT_ASN1_FUNCTIONS(SES_SIGNATURE)

/* ---- small helpers ---- */
static void set_bits(ASN1_BIT_STRING *b, const unsigned char *d, int n)
{
    ASN1_BIT_STRING_set(b, (unsigned char *)d, n);
    b->flags = (b->flags & ~0x07) | ASN1_STRING_FLAG_BITS_LEFT; /* whole bytes, as DerBitString(byte[]) */
}

static int b64dec(const char *s, unsigned char **out)
{
    size_t n = strlen(s);
    int len;
    *out = malloc(n / 4 * 3 + 3);
    len = EVP_DecodeBlock(*out, (const unsigned char *)s, n);
    while (len > 0 && n && s[--n] == '=') len--;
    return len;
}

/* DER out through the caller's buffer: *len is its size in, the length written out. */
static int put(unsigned char *der, int n, unsigned char *out, int *len)
{
    int ok = n > 0 && n <= *len;
    if (ok) { memcpy(out, der, n); *len = n; }
    OPENSSL_free(der);
    return ok;
}

/* The callers hand some XML and texts without a length: XML ends with the root's end tag. */
static int xml_len(const char *x)
{
    const char *p = x, *e;
    char end[90];
    int n = 0;
    while ((p = strchr(p, '<')) && (p[1] == '?' || p[1] == '!')) p++;
    if (!p) return 0;
    while (n < 80 && p[n + 1] && !strchr(" />\t\r\n", p[n + 1])) n++;
    snprintf(end, sizeof end, "</%.*s>", n, p + 1);
    if ((e = strchr(p, '>')) && e[-1] == '/') return e + 1 - x;
    e = strstr(p, end);
    return e ? e - x + strlen(end) : 0;
}

static xmlNodePtr child(xmlNodePtr n, const char *name) /* first descendant in document order */
{
    xmlNodePtr c, r;
    for (c = n ? n->children : NULL; c; c = c->next)
        if (c->type == XML_ELEMENT_NODE) {
            if (!strcmp((const char *)c->name, name)) return c;
            if ((r = child(c, name))) return r;
        }
    return NULL;
}

static char *text(xmlNodePtr n, const char *name) /* caller frees; "" when missing */
{
    xmlNodePtr c = child(n, name);
    char *t = c ? (char *)xmlNodeGetContent(c) : NULL;
    return t ? t : (char *)xmlStrdup((const xmlChar *)"");
}

static void set_str(ASN1_STRING *a, xmlNodePtr n, const char *name)
{
    char *t = text(n, name);
    ASN1_STRING_set(a, t, strlen(t));
    xmlFree(t);
}

static void set_int(ASN1_INTEGER *a, xmlNodePtr n, const char *name)
{
    char *t = text(n, name);
    ASN1_INTEGER_set(a, atol(t));
    xmlFree(t);
}

/* "yyyy-MM-dd HH:mm:ss" (or "/" between the date parts, or no time) to UTCTime */
static void set_time(ASN1_UTCTIME *a, xmlNodePtr n, const char *name)
{
    char *t = text(n, name), b[20];
    int Y = 0, M = 1, D = 1, h = 0, m = 0, s = 0;
    if (*t) sscanf(t, "%d%*c%d%*c%d %d:%d:%d", &Y, &M, &D, &h, &m, &s);
    else { time_t now = time(NULL); struct tm tm; gmtime_r(&now, &tm);
        Y = tm.tm_year + 1900; M = tm.tm_mon + 1; D = tm.tm_mday; h = tm.tm_hour; m = tm.tm_min; s = tm.tm_sec; }
    snprintf(b, sizeof b, "%02d%02d%02d%02d%02d%02dZ", Y % 100, M, D, h, m, s);
    ASN1_UTCTIME_set_string(a, b);
    xmlFree(t);
}

static int set_b64(ASN1_STRING *a, const char *s)
{
    unsigned char *d;
    int n = b64dec(s, &d);
    if (n >= 0) ASN1_STRING_set(a, d, n);
    free(d);
    return n >= 0;
}

/* ---- seal info XML -> SES_SealInfo ---- */
static SES_INFO *info_from_xml(const unsigned char *xml, const unsigned char *cert)
{
    xmlDocPtr doc = xmlReadMemory((const char *)xml, xml_len((const char *)xml), NULL, "UTF-8", XML_PARSE_NONET);
    xmlNodePtr root = doc ? xmlDocGetRootElement(doc) : NULL, e, c;
    SES_INFO *in = NULL;
    if (!root) { xmlFreeDoc(doc); return NULL; }
    e = strcmp((const char *)root->name, "esealInfo") ? child(root, "esealInfo") : root;
    if (!e) e = root;
    in = SES_INFO_new();
    set_str(in->hdr->id, child(e, "header"), "sesID");
    set_int(in->hdr->ver, child(e, "header"), "version");
    set_str(in->hdr->vid, child(e, "header"), "makerid");
    set_str(in->esid, e, "esID");
    c = child(e, "property");
    set_int(in->prop->type, c, "type");
    set_str(in->prop->name, c, "name");
    for (xmlNodePtr l = child(c, "certList"), x = l ? l->children : NULL; x; x = x->next) {
        char *t = (char *)xmlNodeGetContent(x);
        ASN1_OCTET_STRING *o = ASN1_OCTET_STRING_new();
        if (x->type == XML_ELEMENT_NODE && *t && set_b64(o, t)) sk_ASN1_UTF8STRING_push(in->prop->certs, o);
        else ASN1_OCTET_STRING_free(o);
        xmlFree(t);
    }
    if (cert && !sk_ASN1_UTF8STRING_num(in->prop->certs)) {
        ASN1_OCTET_STRING *o = ASN1_OCTET_STRING_new();
        ASN1_STRING_set(o, cert, der_len(cert));
        sk_ASN1_UTF8STRING_push(in->prop->certs, o);
    }
    set_time(in->prop->create, c, "createDate");
    set_time(in->prop->start, c, "validStart");
    set_time(in->prop->end, c, "validEnd");
    c = child(e, "picture");
    set_str(in->pic->type, c, "type");
    { char *t = text(c, "data"); set_b64(in->pic->data, t); xmlFree(t); }
    set_int(in->pic->w, c, "width");
    set_int(in->pic->h, c, "height");
    /* extDatas: its inner XML as UTF-8 (as SESSealInfo.LoadByXML stores it) */
    if ((c = child(e, "extDatas"))) {
        xmlBufferPtr b = xmlBufferCreate();
        for (xmlNodePtr x = c->children; x; x = x->next)
            if (x->type == XML_ELEMENT_NODE) xmlNodeDump(b, doc, x, 0, 0);
        if (xmlBufferLength(b)) ASN1_STRING_set(in->ext, xmlBufferContent(b), xmlBufferLength(b));
        else set_str(in->ext, e, "extDatas");
        xmlBufferFree(b);
    }
    xmlFreeDoc(doc);
    return in;
}

static int info_out(SES_INFO *in, unsigned char *out, int *len)
{
    unsigned char *der = NULL;
    int n = in ? i2d_SES_INFO(in, &der) : 0;
    SES_INFO_free(in);
    return put(der, n, out, len);
}

EXPORT int SESealParse_SESealInfoDataXmlToASN(const unsigned char *xml, const unsigned char *cert, unsigned char *out, int *len)
{
    return info_out(info_from_xml(xml, cert), out, len);
}

EXPORT int SESealParse_UnSignSESealXmlToASN(const unsigned char *xml, unsigned char *out, int *len)
{
    return info_out(info_from_xml(xml, NULL), out, len);
}

/* The enterprise-authorization scheme is the vendor's: refused. */
EXPORT int SESeal_SESealInfoDataXmlToASNByAuth(const unsigned char *auth, const unsigned char *xml, unsigned char *out, int *len) { return 0; }
EXPORT int SESeal_MakeByAuth(const unsigned char *auth, const unsigned char *info, unsigned char *out) { return 0; }

/* ---- signing the seal: SES_SealInfo DER + maker's cert + signature -> SESeal ---- */
EXPORT int SESealParse_SignSESealToASN(const unsigned char *info, int ninfo, const unsigned char *cert, int ncert, int alg,
    const unsigned char *sig, int nsig, unsigned char *out, int *len)
{
    const unsigned char *p = info;
    SES_SEAL *s = SES_SEAL_new();
    unsigned char *der = NULL;
    int n = 0;
    SES_INFO_free(s->info);
    if ((s->info = d2i_SES_INFO(NULL, &p, ninfo))) {
        ASN1_STRING_set(s->sign->cert, cert, ncert);
        ASN1_OBJECT_free(s->sign->alg);
        s->sign->alg = OBJ_txt2obj(alg == 1 ? OID_SM2SM3 : OID_SHA1RSA, 1);
        unsigned char *d = NULL;
        int m = sig_der(sig, nsig, &d); /* signData: the DER SM2 signature */
        set_bits(s->sign->sig, d, m);
        OPENSSL_free(d);
        n = i2d_SES_SEAL(s, &der);
    }
    SES_SEAL_free(s);
    return put(der, n, out, len);
}

/* 0 = the maker's SM2 signature over the seal info verifies with the certificate in signInfo */
EXPORT int SESealParse_VerifySESealASNData(const unsigned char *asn, int n)
{
    const unsigned char *p = asn;
    SES_SEAL *s = d2i_SES_SEAL(NULL, &p, n);
    unsigned char *der = NULL, h[32];
    EVP_PKEY *k = s ? cert_key(s->sign->cert->data, s->sign->cert->length) : NULL;
    int m = k ? i2d_SES_INFO(s->info, &der) : 0;
    int r = !s ? 1 : !k ? 2 : sm3_zm(k, (const unsigned char *)SM2_ID, 16, der, m, h)
        && sm2_verify(k, h, 32, s->sign->sig->data, s->sign->sig->length) ? 0 : 3;
    OPENSSL_free(der); EVP_PKEY_free(k); SES_SEAL_free(s);
    return r;
}

/* ---- DER -> XML ---- */
static xmlNodePtr add(xmlNodePtr p, const char *name, const char *t) { return xmlNewTextChild(p, NULL, (const xmlChar *)name, (const xmlChar *)t); }

static void add_s(xmlNodePtr p, const char *name, const ASN1_STRING *a)
{
    char *t = strndup((const char *)a->data, a->length);
    add(p, name, t);
    free(t);
}

static void add_b64(xmlNodePtr p, const char *name, const ASN1_STRING *a)
{
    char *t = malloc(a->length / 3 * 4 + 5);
    EVP_EncodeBlock((unsigned char *)t, a->data, a->length);
    add(p, name, t);
    free(t);
}

static void add_i(xmlNodePtr p, const char *name, const ASN1_INTEGER *a)
{
    char t[24];
    snprintf(t, sizeof t, "%ld", ASN1_INTEGER_get(a));
    add(p, name, t);
}

static void add_t(xmlNodePtr p, const char *name, const ASN1_UTCTIME *a)
{
    struct tm tm;
    char t[24] = "";
    if (ASN1_TIME_to_tm(a, &tm)) strftime(t, sizeof t, "%Y-%m-%d %H:%M:%S", &tm);
    add(p, name, t);
}

static void add_oid(xmlNodePtr p, const char *name, const ASN1_OBJECT *o)
{
    char t[80];
    OBJ_obj2txt(t, sizeof t, o, 1);
    add(p, name, t);
}

static void seal_xml(xmlNodePtr p, SES_SEAL *s)
{
    SES_INFO *in = s->info;
    xmlNodePtr e = add(p, "esealInfo", NULL), h = add(e, "header", NULL), c, l, x = NULL;
    int i;
    add_s(h, "sesID", in->hdr->id);
    add_i(h, "version", in->hdr->ver);
    add_s(h, "makerid", in->hdr->vid);
    add_s(e, "esID", in->esid);
    c = add(e, "property", NULL);
    add_i(c, "type", in->prop->type);
    add_s(c, "name", in->prop->name);
    l = add(c, "certList", NULL);
    for (i = 0; i < sk_ASN1_UTF8STRING_num(in->prop->certs); i++) add_b64(l, "cert", sk_ASN1_UTF8STRING_value(in->prop->certs, i));
    add_t(c, "createDate", in->prop->create);
    add_t(c, "validStart", in->prop->start);
    add_t(c, "validEnd", in->prop->end);
    c = add(e, "picture", NULL);
    add_s(c, "type", in->pic->type);
    add_b64(c, "data", in->pic->data);
    add_i(c, "width", in->pic->w);
    add_i(c, "height", in->pic->h);
    if (in->ext->length && xmlParseInNodeContext(e, (const char *)in->ext->data, in->ext->length, 0, &x) == XML_ERR_OK)
        xmlAddChildList(add(e, "extDatas", NULL), x);
    else {
        xmlFreeNodeList(x);
        add_s(e, "extDatas", in->ext);
    }
    c = add(p, "signInfo", NULL);
    add_b64(c, "cert", s->sign->cert);
    add_oid(c, "signatureAlgorithm", s->sign->alg);
    add_b64(c, "signData", s->sign->sig);
}

/* Writes the children (or the whole node) of a built tree into out, NUL-terminated; the callers'
 * buffers (no length given) hold 61440 bytes. */
static int dump(xmlDocPtr doc, xmlNodePtr n, int inner, unsigned char *out)
{
    xmlBufferPtr b = xmlBufferCreate();
    int ok;
    for (xmlNodePtr c = inner ? n->children : n; c; c = inner ? c->next : NULL) xmlNodeDump(b, doc, c, 0, 0);
    if ((ok = xmlBufferLength(b) < 61440)) memcpy(out, xmlBufferContent(b), xmlBufferLength(b) + 1);
    xmlBufferFree(b);
    xmlFreeDoc(doc);
    return ok;
}

/* <esealInfo>..</esealInfo><signInfo>..</signInfo>, two siblings without a root (as the callers expect) */
EXPORT int SESealParse_SESealDataASNToXml(const unsigned char *asn, int n, unsigned char *out)
{
    const unsigned char *p = asn;
    SES_SEAL *s = d2i_SES_SEAL(NULL, &p, n);
    xmlDocPtr doc;
    xmlNodePtr r;
    if (!s) return 0;
    doc = xmlNewDoc((const xmlChar *)"1.0");
    r = xmlNewDocNode(doc, NULL, (const xmlChar *)"root", NULL);
    xmlDocSetRootElement(doc, r);
    seal_xml(r, s);
    SES_SEAL_free(s);
    return dump(doc, r, 1, out);
}

/* ---- the electronic signature (SES_Signature) ---- */
EXPORT int SESealParse_TBSSignDataToASN(const unsigned char *seal, int nseal, int ver, const unsigned char *timeInfo,
    const unsigned char *hash, int nhash, const unsigned char *prop, const unsigned char *cert, int ncert, int alg,
    unsigned char *out, int *len)
{
    const unsigned char *p = seal;
    TBS_SIGN *t = TBS_SIGN_new();
    unsigned char *der = NULL;
    int n = 0, np = 0, depth = 0;
    /* propertyInfo comes without a length: a JSON object, up to its closing brace */
    do { if (prop[np] == '{') depth++; else if (prop[np] == '}') depth--; np++; } while (depth > 0 && prop[np]);
    SES_SEAL_free(t->seal);
    if ((t->seal = d2i_SES_SEAL(NULL, &p, nseal))) {
        ASN1_INTEGER_set(t->ver, ver);
        set_bits(t->time, timeInfo, strnlen((const char *)timeInfo, 19)); /* "yyyy-MM-dd HH:mm:ss" */
        set_bits(t->hash, hash, nhash);
        ASN1_STRING_set(t->prop, prop, prop[0] == '{' ? np : (int)strlen((const char *)prop));
        ASN1_STRING_set(t->cert, cert, ncert);
        ASN1_OBJECT_free(t->alg);
        t->alg = OBJ_txt2obj(alg == 1 ? OID_SM2SM3 : OID_SHA1RSA, 1);
        n = i2d_TBS_SIGN(t, &der);
    }
    TBS_SIGN_free(t);
    return put(der, n, out, len);
}

EXPORT int SESealParse_SESignatureToASNByUnSign(const unsigned char *tbs, int ntbs, const unsigned char *sig, int nsig,
    unsigned char *out, int *len)
{
    const unsigned char *p = tbs;
    SES_SIGNATURE *s = SES_SIGNATURE_new();
    unsigned char *der = NULL;
    int n = 0;
    TBS_SIGN_free(s->tbs);
    if ((s->tbs = d2i_TBS_SIGN(NULL, &p, ntbs))) {
        unsigned char *d = NULL;
        int m = sig_der(sig, nsig, &d);
        set_bits(s->sig, d, m);
        OPENSSL_free(d);
        n = i2d_SES_SIGNATURE(s, &der);
    }
    SES_SIGNATURE_free(s);
    return put(der, n, out, len);
}

static void copy(unsigned char *out, int *len, const ASN1_STRING *a)
{
    memcpy(out, a->data, a->length);
    if (len) *len = a->length; else out[a->length] = 0;
}

EXPORT int SESealParse_DecodeSESignatureASNData(const unsigned char *asn, int n, unsigned char *tbs, int *ntbs,
    unsigned char *sig, int *nsig, int *ver, unsigned char *seal, int *nseal, unsigned char *timeInfo,
    unsigned char *hash, int *nhash, unsigned char *prop, unsigned char *cert, int *ncert, unsigned char *alg)
{
    const unsigned char *p = asn;
    SES_SIGNATURE *s = d2i_SES_SIGNATURE(NULL, &p, n);
    unsigned char *d = NULL, *e = NULL;
    int m, k;
    if (!s) return 0;
    m = i2d_TBS_SIGN(s->tbs, &d);
    k = i2d_SES_SEAL(s->tbs->seal, &e);
    memcpy(tbs, d, m); *ntbs = m;
    memcpy(seal, e, k); *nseal = k;
    copy(sig, nsig, s->sig);
    *ver = ASN1_INTEGER_get(s->tbs->ver);
    copy(timeInfo, NULL, s->tbs->time);
    copy(hash, nhash, s->tbs->hash);
    copy(prop, NULL, s->tbs->prop);
    copy(cert, ncert, s->tbs->cert);
    OBJ_obj2txt((char *)alg, 64, s->tbs->alg, 1);
    OPENSSL_free(d); OPENSSL_free(e); SES_SIGNATURE_free(s);
    return 1;
}

/* <SESignature><toSign>..<eseal>..</eseal>..</toSign><signature/></SESignature> */
EXPORT int SESealParse_SESignatureDataASNToXml(const unsigned char *asn, int n, unsigned char *out)
{
    const unsigned char *p = asn;
    SES_SIGNATURE *s = d2i_SES_SIGNATURE(NULL, &p, n);
    xmlDocPtr doc;
    xmlNodePtr r, t;
    if (!s) return 0;
    doc = xmlNewDoc((const xmlChar *)"1.0");
    r = xmlNewDocNode(doc, NULL, (const xmlChar *)"SESignature", NULL);
    xmlDocSetRootElement(doc, r);
    t = add(r, "toSign", NULL);
    add_i(t, "version", s->tbs->ver);
    seal_xml(add(t, "eseal", NULL), s->tbs->seal);
    add_s(t, "timeInfo", s->tbs->time);
    add_b64(t, "dataHash", s->tbs->hash);
    add_s(t, "propertyInfo", s->tbs->prop);
    add_b64(t, "cert", s->tbs->cert);
    add_oid(t, "signatureAlgorithm", s->tbs->alg);
    add_b64(r, "signature", s->sig);
    SES_SIGNATURE_free(s);
    return dump(doc, r, 0, out);
}
