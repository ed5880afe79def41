/*
 * Stand-in for winspool.drv, the Windows print spooler, handing on to CUPS through libcups: a
 * printer is a CUPS queue, its driver name the queue's description (printer-info), its status
 * follows printer-state, and its jobs are the queue's active jobs. OpenPrinter, GetPrinter (levels
 * 2 and 6), EnumJobs (level 1) and ClosePrinter, as Win32Printer uses them. Failures set errno,
 * which .NET reads as the last error.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_INSUFFICIENT_BUFFER 122
#define PRINTER_STATUS_PAUSED 0x00000001
#define PRINTER_STATUS_PRINTING 0x00000400

typedef uint16_t WCHAR;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct {
    uint32_t JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    uint16_t Submitted[8];
} JOB_INFO_1W;

static int active_jobs(const char *name, cups_job_t **jobs)
{
    return cupsGetJobs2(CUPS_HTTP_DEFAULT, jobs, name, 0, CUPS_WHICHJOBS_ACTIVE);
}

static uint32_t status_of(cups_dest_t *dest)
{
    const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
    int value = state ? atoi(state) : IPP_PSTATE_IDLE;
    return value == IPP_PSTATE_PROCESSING ? PRINTER_STATUS_PRINTING
         : value == IPP_PSTATE_STOPPED ? PRINTER_STATUS_PAUSED : 0;
}

static WCHAR *put_string(const char *text, uint8_t **cursor)
{
    WCHAR *start = (WCHAR *)*cursor;
    size_t n = strlen(text);
    for (size_t i = 0; i <= n; i++)
        start[i] = (unsigned char)text[i];
    *cursor += (n + 1) * sizeof(WCHAR);
    return start;
}

EXPORT int OpenPrinter(const char *name, void **handle, const void *defaults)
{
    (void)defaults;
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest) {
        errno = ENOENT;
        return 0;
    }
    cupsFreeDests(1, dest);
    *handle = strdup(name);
    return 1;
}

EXPORT int ClosePrinter(void *handle)
{
    free(handle);
    return 1;
}

EXPORT int GetPrinter(void *handle, uint32_t level, uint8_t *buffer, uint32_t size, uint32_t *needed)
{
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, handle, NULL);
    if (!dest || (level != 2 && level != 6)) {
        if (dest)
            cupsFreeDests(1, dest);
        errno = EINVAL;
        return 0;
    }

    const char *driver = cupsGetOption("printer-info", dest->num_options, dest->options);
    driver = driver ? driver : "";
    uint32_t status = status_of(dest);
    uint32_t total = level == 6 ? sizeof(uint32_t)
        : sizeof(PRINTER_INFO_2W) + (strlen(dest->name) + strlen(driver) + 2) * sizeof(WCHAR);
    *needed = total;
    if (!buffer || size < total) {
        cupsFreeDests(1, dest);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }

    memset(buffer, 0, total);
    if (level == 6) {
        memcpy(buffer, &status, sizeof status);
    } else {
        PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buffer;
        uint8_t *cursor = buffer + sizeof *info;
        cups_job_t *jobs;
        int count = active_jobs(dest->name, &jobs);
        cupsFreeJobs(count, jobs);
        info->pPrinterName = put_string(dest->name, &cursor);
        info->pDriverName = put_string(driver, &cursor);
        info->Status = status;
        info->cJobs = count > 0 ? count : 0;
    }
    cupsFreeDests(1, dest);
    return 1;
}

EXPORT int EnumJobs(void *handle, uint32_t first, uint32_t count, uint32_t level, uint8_t *buffer, uint32_t size,
                    uint32_t *needed, uint32_t *returned)
{
    cups_job_t *jobs;
    int all = active_jobs(handle, &jobs);
    int from = all > (int)first ? (int)first : all < 0 ? 0 : all;
    int n = all - from < (int)count ? all - from : (int)count;
    *returned = 0;
    *needed = n * sizeof(JOB_INFO_1W);
    if (level != 1 || (n > 0 && (!buffer || size < *needed))) {
        cupsFreeJobs(all, jobs);
        errno = level != 1 ? EINVAL : ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }

    JOB_INFO_1W *info = (JOB_INFO_1W *)buffer;
    for (int i = 0; i < n; i++) {
        memset(&info[i], 0, sizeof info[i]);
        info[i].JobId = jobs[from + i].id;
        info[i].Position = i + 1;
    }
    *returned = n;
    cupsFreeJobs(all, jobs);
    return 1;
}
