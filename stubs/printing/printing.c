/*
 * Stand-in for the label printer (a device, not on these machines): the native printing library
 * that Tortador.Toolbox.Classes.Print reaches through DllImport. It appends each document it is
 * handed to the file named by the environment variable PRINTING_SPOOL.
 */
#include <stdio.h>
#include <stdlib.h>

int PrintDocument(int showDialog, const unsigned char *data, int size)
{
    const char *spoolPath = getenv("PRINTING_SPOOL");
    FILE *spool;

    (void) showDialog;
    if (spoolPath == NULL || (spool = fopen(spoolPath, "ab")) == NULL) {
        return -1;
    }
    fwrite(data, 1, size, spool);
    return fclose(spool) == 0 ? 0 : -1;
}
