/* Stand-in for ZySESeal.dll: helpers shared by zyseseal.c (key, SM2/SM3) and seal.c (seal codec). */
#include <stddef.h>
#include <openssl/evp.h>

#define EXPORT __attribute__((visibility("default")))
#define SM2_ID "1234567812345678"

/* Length of the DER element at p (tag, length, contents). */
size_t der_len(const unsigned char *p);
/* The public key of a DER certificate; NULL if it is none. */
EVP_PKEY *cert_key(const unsigned char *cert, size_t n);
/* SM3(Z || M), Z from the key and the id (GM/T 0009). */
int sm3_zm(EVP_PKEY *k, const unsigned char *id, size_t idlen, const unsigned char *m, size_t n, unsigned char out[32]);
/* SM2 verify of a DER signature over a 32-byte digest; 1 = valid. */
int sm2_verify(EVP_PKEY *k, const unsigned char *dg, size_t dglen, const unsigned char *sig, size_t siglen);
/* An SKF ECCSIGNATUREBLOB or r||s as a DER signature (OPENSSL_free it); DER stays. */
int sig_der(const unsigned char *sig, int n, unsigned char **der);
