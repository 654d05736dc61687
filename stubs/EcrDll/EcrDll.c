/*
 * Stand-in for Cardlink's native ECR library EcrDll.dll (src/EftPos/CardlinkEftPosDevice.cs), built
 * with gcc into libEcrDll.so, the name Mono probes beside the assembly for DllImport("EcrDll.dll").
 * It exports only the functions the device calls, with the argument lists it declares: strings
 * arrive as char** (ref StringBuilder, ANSI), answers are handed back by pointing each response
 * argument at a new malloc'd string, which Mono copies and frees.
 * It acts as the terminal the library would reach: every answer is computed from the request
 * (amount, unique id, provider id). It approves unless the amount's cents are 51, which it declines
 * with Cardlink's response code "51" (Declined By Host). Preloaded receipts (registerReceipt10) are
 * kept in memory and found by getTransactionDetails10 through their document identifier; an
 * unknown one gets "NT". Any call made before fullInit10 is refused (returns false). fullInit10
 * creates the log folder it is given and every call appends a line to EcrDll.log there; destroy()
 * ends an operation but keeps the host, as the device calls it after each one.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

static int inited, seq;
static char host[256], logPath[1024];
static struct { char doc[128], amount[32], provider[16]; } receipts[256];
static int receiptCount;

static const char *in(char **s) { return s && *s ? *s : ""; }
static void put(char **dst, const char *val) { if (dst) *dst = strdup(val); }

static void logLine(const char *fmt, ...)
{
    FILE *f = fopen(logPath, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

/* "12.50" or "-12.50" -> 1250 */
static long cents(const char *amount)
{
    double d = strtod(amount, NULL);
    return (long)((d < 0 ? -d : d) * 100 + 0.5);
}

static unsigned long hash(const char *a, const char *b)
{
    unsigned long h = 5381;
    for (; *a; a++) h = h * 33 + (unsigned char)*a;
    for (; *b; b++) h = h * 33 + (unsigned char)*b;
    return h;
}

/* Fills what every answer carries: session, code, message, reference, terminal and payment id. */
static int answer(const char *amount, const char *id, const char *provider, char **sessionIdResp, char **respCodeResp,
    char **respMessageResp, char **refNumResp, char **eftTidResp, char **uniquePaymentIdResp)
{
    char buf[64];
    int approved = cents(amount) % 100 != 51;
    snprintf(buf, sizeof buf, "%06d", ++seq % 1000000);
    put(sessionIdResp, buf);
    put(refNumResp, buf);
    put(respCodeResp, approved ? "00" : "51");
    put(respMessageResp, approved ? "Approved" : "Declined By Host");
    put(eftTidResp, "CL000001");
    snprintf(buf, sizeof buf, "%03d%.21s", atoi(provider), strlen(id) > 21 ? id + strlen(id) - 21 : id);
    put(uniquePaymentIdResp, approved ? buf : "");
    return approved;
}

static void now(char *buf)
{
    time_t t = time(NULL);
    strftime(buf, 15, "%Y%m%d%H%M%S", localtime(&t));
}

void fullInit10(char **hostArg, int port, int flag, char **logDir)
{
    snprintf(host, sizeof host, "%s:%d", in(hostArg), port);
    mkdir(in(logDir), 0777);
    snprintf(logPath, sizeof logPath, "%s/EcrDll.log", in(logDir));
    inited = 1;
    logLine("fullInit10 %s", host);
}

void destroy(void)
{
    logLine("destroy");
}

int sale10(char **sessionId, char **msgType, char **msgCode, char **uniqueTxnId, char **amount, int amountLen, char **msgOpt, char **roomNumber, char **checkoutDate, char **agreementNum, char **agreementDate, char **organizationCode, char **tlvData, int tlvDataLen, char **go4moreProducts, char **thirdPartyTaxId, int thirdPartyTaxIdLen, char **documentIdentifier, int documentIdentifierLen, char **uniqueEntryNumber, int uniqueEntryNumberLen, char **signatureDataTime, char **payableAmount, int payableAmountLen, char **netValue, int netValueLen, char **vat, int vatLen, char **totalDocumentValue, int totalDocumentValueLen, char **posId, int posIdLen, char **mac, char **foodService, char **providerId, int providerIdLen, char **taxFree, char **airlineOrVessel, char **signature, int signatureLen, char **ecrToken, int ecrTokenLen, char **uniqueIntegratorId, int uniqueIntegratorIdLen, char **sessionIdResp, char **msgTypeResp, char **msgCodeResp, char **respCodeResp, char **respMessageResp, char **cardTypeResp, char **accNumResp, char **refNumResp, char **authCodeResp, char **batchNumResp, char **amountResp, char **msgOptResp, char **tipAmountResp, char **foreignAmountResp, char **foreignCurrencyCodeResp, char **exchangeRateInclMarkupResp, char **dccMarkupPercentageResp, char **dccExchangeDateOfRatetResp, char **eftTidResp, char **tlvDataResp, char **go4moreProductsResp, char **uniquePaymentIdResp, char **payableAmountResp, char **transactionDateTimeResp, char **respUniquePaymentIdEcr)
{
    char buf[32];
    if (!inited) return 0;
    int approved = answer(in(amount), in(uniqueTxnId), in(providerId), sessionIdResp, respCodeResp, respMessageResp,
        refNumResp, eftTidResp, uniquePaymentIdResp);
    logLine("sale10 %s %s %s", in(uniqueTxnId), in(amount), approved ? "00" : "51");
    put(msgTypeResp, in(msgType));
    put(msgCodeResp, in(msgCode));
    put(amountResp, in(amount));
    put(payableAmountResp, in(payableAmount));
    if (!approved) return 1;
    snprintf(buf, sizeof buf, "%06lu", hash(in(uniqueTxnId), in(amount)) % 1000000);
    put(authCodeResp, buf);
    put(batchNumResp, "000001");
    put(cardTypeResp, "VISA");
    put(accNumResp, "4***********1111");
    now(buf);
    put(transactionDateTimeResp, buf);
    return 1;
}

int Void10(char **sessionId, char **msgType, char **msgCode, char **uniqueTxnId, char **amount, char **refNum, char **pan, char **expirationDate, char **cvv2cvc2, char **token, char **orgCategory, char **tlvData, char **go4moreProducts, char **thirdPartyTaxId, int thirdPartyTaxIdLen, char **documentIdentifier, int documentIdentifierLen, char **uniqueEntryNumber, int uniqueEntryNumberLen, char **signatureDataTime, char **payableAmount, int payableAmountLen, char **netValue, int netValueLen, char **vat, int vatLen, char **totalDocumentValue, int totalDocumentValueLen, char **posId, int posIdLen, char **mac, char **foodService, char **providerId, int providerIdLen, char **taxFree, char **airlineOrVessel, char **signature, int signatureLen, char **ecrToken, int ecrTokenLen, char **uniqueIntegratorId, int uniqueIntegratorIdLen, char **sessionIdResp, char **msgTypeResp, char **msgCodeResp, char **respCodeResp, char **respMessageResp, char **refNumResp, char **eftTidResp, char **tokenResp, char **tlvDataResp, char **go4moreProductsResp, char **uniquePaymentIdResp, char **payableAmountResp, char **transactionDateTimeResp, char **respUniquePaymentIdEcr)
{
    char buf[16];
    if (!inited) return 0;
    int approved = answer(in(amount), in(uniqueTxnId), in(providerId), sessionIdResp, respCodeResp, respMessageResp,
        refNumResp, eftTidResp, uniquePaymentIdResp);
    logLine("Void10 %s %s ref %s %s", in(uniqueTxnId), in(amount), in(refNum), approved ? "00" : "51");
    put(msgTypeResp, in(msgType));
    put(msgCodeResp, in(msgCode));
    put(payableAmountResp, in(payableAmount));
    now(buf);
    put(transactionDateTimeResp, buf);
    return 1;
}

int registerReceipt10(char **sessionId, char **msgType, char **msgCode, char **amount, int amountLen, char **transactionDateTime, char **ecrId, char **operationNumber, int operationNumberLen, char **receiptNumber, int receiptNumberLen, char **customData, int customDataLen, char **mac, char **ecrToken, int ecrTokenLen, char **foodService, char **documentIdentifier, int documentIdentifierLen, char **signatureDataTime, char **payableAmount, int payableAmountLen, char **netValue, int netValueLen, char **vat, int vatLen, char **totalDocumentValue, int totalDocumentValueLen, char **posId, int posIdLen, char **providerId, int providerIdLen, char **signature, int signatureLen, char **uniqueEntryNumber, int uniqueEntryNumberLen, char **uniqueIntegratorId, int uniqueIntegratorIdLen, char **sessionIdResp, char **msgTypeResp, char **msgCodeResp, char **respCodeResp)
{
    char buf[16];
    if (!inited) return 0;
    int approved = cents(in(amount)) % 100 != 51;
    logLine("registerReceipt10 %s %s %s", in(documentIdentifier), in(amount), approved ? "00" : "51");
    if (approved && receiptCount < 256)
    {
        snprintf(receipts[receiptCount].doc, sizeof receipts[0].doc, "%s", in(documentIdentifier));
        snprintf(receipts[receiptCount].amount, sizeof receipts[0].amount, "%s", in(amount));
        snprintf(receipts[receiptCount].provider, sizeof receipts[0].provider, "%s", in(providerId));
        receiptCount++;
    }
    snprintf(buf, sizeof buf, "%06d", ++seq % 1000000);
    put(sessionIdResp, buf);
    put(msgTypeResp, in(msgType));
    put(msgCodeResp, in(msgCode));
    put(respCodeResp, approved ? "00" : "51");
    return 1;
}

int getTransactionDetails10(char **sessionId, char **msgType, char **msgCode, char **uniqueTxnId, char **refNum, char **token, char **orgCategory, char **uniqueIntegratorId, int uniqueIntegratorIdLen, char **ecrId, char **signature, int signatureLen, char **ecrToken, int ecrTokenLen, char **sessionIdResp, char **msgTypeResp, char **msgCodeResp, char **respCodeResp, char **respMessageResp, char **cardTypeResp, char **accNumResp, char **refNumResp, char **authCodeResp, char **batchNumResp, char **amountResp, char **roomNumber, char **checkinDate, char **checkoutDate, char **agreementNum, char **agreementDate, char **cashierNum, char **tillNum, char **invoiceNum, char **msgOptResp, char **tipAmountResp, char **ecrRefNumResp, char **eftRefNumResp, char **foreignAmountResp, char **foreignCurrencyCodeResp, char **exchangeRateInclMarkupResp, char **dccMarkupPercentageResp, char **dccExchangeDateOfRatetResp, char **bankId, char **aquirerName, char **numOfInstallmentsResp, char **numOfPostdateInstallments, char **earned, char **balance, char **discount, char **redemption, char **bonusPoolBlock, char **eftTidResp, char **mid, char **sn, char **merchantName, char **address, char **city, char **phone, char **applicationName, char **cardExpiryDate, char **posApplicationVersion, char **paymentSpecs, char **AID, char **TC, char **transactionType, char **tokenResp, char **ecrIdResp, char **uniquePaymentIdResp, char **signatureResp, char **ecrTokenResp)
{
    char buf[16];
    if (!inited) return 0;
    put(msgTypeResp, in(msgType));
    put(msgCodeResp, in(msgCode));
    for (int i = 0; i < receiptCount; i++)
    {
        if (strcmp(receipts[i].doc, in(uniqueTxnId)) != 0 && strcmp(receipts[i].doc, in(refNum)) != 0) continue;
        logLine("getTransactionDetails10 %s found", receipts[i].doc);
        answer(receipts[i].amount, receipts[i].doc, receipts[i].provider, sessionIdResp, respCodeResp, respMessageResp,
            refNumResp, eftTidResp, uniquePaymentIdResp);
        snprintf(buf, sizeof buf, "%06lu", hash(receipts[i].doc, receipts[i].amount) % 1000000);
        put(authCodeResp, buf);
        put(amountResp, receipts[i].amount);
        put(batchNumResp, "000001");
        put(cardTypeResp, "VISA");
        put(accNumResp, "4***********1111");
        put(transactionType, "SALE");
        return 1;
    }
    logLine("getTransactionDetails10 %s not found", in(uniqueTxnId));
    snprintf(buf, sizeof buf, "%06d", ++seq % 1000000);
    put(sessionIdResp, buf);
    put(respCodeResp, "NT");
    put(respMessageResp, "No Transaction found in journal");
    return 1;
}
