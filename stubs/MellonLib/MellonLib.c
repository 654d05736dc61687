/*
 * Stand-in for the native Mellon ECR library that src/EftPos/MellonEftPosDevice.cs calls, built
 * with gcc into libMellonLib.so, the name Mono probes beside the assembly for
 * DllImport("MellonLib.dll"). Exports: EcrInit(host, port), and EcrSale, EcrRefund, EcrEcho, each
 * taking the unmanaged copy of SaleRequest/EchoRequest the device makes and returning a malloc'd
 * SaleResponse/EchoResponse, which the device reads and frees (layouts below follow the C# structs
 * field for field: strings as char*, bools as 4-byte ints).
 * It acts as the terminal, which it plays at 127.0.0.1 port 19003: when the library was initialised
 * with another host or port, or not at all, every call answers status "10" (Eft Pos connection
 * failed). Otherwise status "000", and the card result "00" with an authorisation code, RRN, STAN
 * and transaction id computed from the request (session, amount, receipt), unless the amount's
 * cents are 51, which it declines with Mellon's result "33". The echo sends the text back.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OWN_HOST "127.0.0.1"
#define OWN_PORT 19003

typedef struct
{
    char *sessionNo, *amount, *currency, *exponent, *ecrNo, *operNo, *EcrReceiptNo, *timestamp, *VAT1, *VAT2,
        *VAT3, *VAT4, *AFM, *aadeSignaturProvider, *aadeProviderUid, *aadeMark, *aadeProviderTimestamp, *netAmount,
        *vatAmount, *totalAmount, *terminalId, *providerClearText, *refundReference, *tipAmount, *providerId,
        *vivaProviderId;
    int isPreloaded;
    char *serie_number;
} SaleRequest;

typedef struct
{
    char *sessionNo, *status, *procCode, *cardType, *amount, *amountFinal, *PAN, *bankId, *batchNo, *STAN, *RRN,
        *authCode, *TID, *timestamp, *aadeTransactionId, *refundReference, *message;
    int tipAmount, isIris;
} SaleResponse;

typedef struct { char *echoText; } EchoRequest;
typedef struct { char *status, *echoText; } EchoResponse;

static char host[256];
static int port, stan;

static char *str(const char *s) { return strdup(s ? s : ""); }

static int connected(void) { return strcmp(host, OWN_HOST) == 0 && port == OWN_PORT; }

void EcrInit(const char *h, int p)
{
    snprintf(host, sizeof host, "%s", h ? h : "");
    port = p;
}

static SaleResponse *answer(const SaleRequest *r, char kind)
{
    char buf[64];
    SaleResponse *s = calloc(1, sizeof *s);
    long amount = labs(atol(r->amount ? r->amount : "0"));
    unsigned long h = 5381;
    for (const char *c = r->sessionNo ? r->sessionNo : ""; *c; c++) h = h * 33 + (unsigned char)*c;
    h = h * 33 + amount;
    s->sessionNo = str(r->sessionNo);
    s->amount = str(r->amount);
    s->amountFinal = str(r->amount);
    s->timestamp = str(r->timestamp);
    s->refundReference = str(r->refundReference);
    if (!connected())
    {
        s->status = str("10");
        s->procCode = str("10");
        return s;
    }
    s->status = str("000");
    s->procCode = str(amount % 100 == 51 ? "33" : "00");
    s->TID = str("MEL00001");
    s->batchNo = str("001");
    snprintf(buf, sizeof buf, "%06d", ++stan % 1000000);
    s->STAN = str(buf);
    if (amount % 100 == 51) return s;
    s->cardType = str("VISA");
    s->PAN = str("4***********1111");
    s->bankId = str("MELLON");
    snprintf(buf, sizeof buf, "%06lu", h % 1000000);
    s->authCode = str(buf);
    snprintf(buf, sizeof buf, "%012lu", h % 1000000000000UL);
    s->RRN = str(buf);
    snprintf(buf, sizeof buf, "%c%s-%s-%06d", kind, r->EcrReceiptNo ? r->EcrReceiptNo : "", s->authCode, stan);
    s->aadeTransactionId = str(buf);
    return s;
}

SaleResponse *EcrSale(const SaleRequest *r) { return answer(r, 'A'); }

SaleResponse *EcrRefund(const SaleRequest *r) { return answer(r, 'Z'); }

EchoResponse *EcrEcho(const EchoRequest *r)
{
    EchoResponse *e = calloc(1, sizeof *e);
    e->status = str(connected() ? "000" : "10");
    e->echoText = str(connected() ? r->echoText : "");
    return e;
}
