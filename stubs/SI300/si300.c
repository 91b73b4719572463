/*
 * Stand-in for SI300.DLL, the fiscal printer's native driver library, standing in for the
 * device. Only the export the plug-in calls is here. The printer's port is the file named by
 * the environment variable SI300_PORT; printing appends a header line with the options given
 * and then the document to it.
 * Returns 1 when printed, -99 for a missing or unreadable document (invalid parameter) and
 * 0 when the port is unset or cannot be opened (no communication).
 */
#include <stdio.h>
#include <stdlib.h>

static const char *text(const char *s) { return s ? s : ""; }

int SI300_iImprimirXML(const char *pszPath, const char *ptAutorizacao, const char *dhRecto,
                       int tpCupom, const char *cidToken, const char *csc,
                       int viaEstabelecimento, int endereco)
{
    FILE *doc, *port;
    const char *portName = getenv("SI300_PORT");
    char buffer[4096];
    size_t n;

    if (pszPath == NULL || *pszPath == '\0' || (doc = fopen(pszPath, "rb")) == NULL)
        return -99;
    if (portName == NULL || *portName == '\0' || (port = fopen(portName, "ab")) == NULL) {
        fclose(doc);
        return 0;
    }
    fprintf(port, "SI300 XML autorizacao=%s recto=%s cupom=%d cidtoken=%s csc=%s via=%d endereco=%d\n",
            text(ptAutorizacao), text(dhRecto), tpCupom, text(cidToken), text(csc),
            viaEstabelecimento, endereco);
    while ((n = fread(buffer, 1, sizeof buffer, doc)) > 0)
        fwrite(buffer, 1, n, port);
    fclose(doc);
    fclose(port);
    return 1;
}
