/*
 * Stand-in for winspool.drv, the Windows print spooler, which Linux lacks. It exports the
 * seven functions RawPrint declares, with the signatures it declares; strings arrive as
 * UTF-16.
 *
 * A printer is a folder under the folder named by WINSPOOL_PRINTERS (default: "printers" in
 * the current folder). Each job is one new file in the printer's folder, named
 * "<job number>-<document name>", holding exactly the bytes WritePrinter was given. A failure
 * sets errno to the Windows error code, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_DISK_FULL 112
#define ERROR_INVALID_PRINTER_NAME 1801

/* DOC_INFO_1: the document name, the output file (unused) and the data type. */
typedef struct {
    const uint16_t *pDocName;
    const uint16_t *pOutputFile;
    const uint16_t *pDatatype;
} DOC_INFO_1;

typedef struct {
    char folder[PATH_MAX];
    int job;    /* the open job's file, or -1 */
    int page;   /* whether a page is open */
} Printer;

static int fail(int code) {
    errno = code;
    return 0;
}

static int failFromErrno(void) {
    return fail(errno == EACCES || errno == EPERM ? ERROR_ACCESS_DENIED
        : errno == ENOSPC ? ERROR_DISK_FULL : ERROR_GEN_FAILURE);
}

/* UTF-16 to UTF-8, at most size - 1 bytes and always terminated. */
static void toUtf8(const uint16_t *text, char *out, size_t size) {
    size_t n = 0;
    for (; text != NULL && *text != 0; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        char bytes[4];
        int length = 0;
        if (c < 0x80) {
            bytes[length++] = (char)c;
        } else if (c < 0x800) {
            bytes[length++] = (char)(0xC0 | (c >> 6));
            bytes[length++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            bytes[length++] = (char)(0xE0 | (c >> 12));
            bytes[length++] = (char)(0x80 | ((c >> 6) & 0x3F));
            bytes[length++] = (char)(0x80 | (c & 0x3F));
        } else {
            bytes[length++] = (char)(0xF0 | (c >> 18));
            bytes[length++] = (char)(0x80 | ((c >> 12) & 0x3F));
            bytes[length++] = (char)(0x80 | ((c >> 6) & 0x3F));
            bytes[length++] = (char)(0x80 | (c & 0x3F));
        }
        if (n + length >= size) break;
        memcpy(out + n, bytes, length);
        n += length;
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *name, void **handle, void *defaults) {
    (void)defaults;
    char printer[NAME_MAX + 1];
    toUtf8(name, printer, sizeof printer);
    const char *root = getenv("WINSPOOL_PRINTERS");
    Printer *opened = calloc(1, sizeof *opened);
    if (opened == NULL) return fail(ERROR_GEN_FAILURE);
    snprintf(opened->folder, sizeof opened->folder, "%s/%s", root != NULL && *root ? root : "printers", printer);
    struct stat folder;
    if (printer[0] == 0 || stat(opened->folder, &folder) != 0 || !S_ISDIR(folder.st_mode)) {
        free(opened);
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    opened->job = -1;
    *handle = opened;
    return 1;
}

int EndDocPrinter(void *handle) {
    Printer *printer = handle;
    if (printer == NULL || printer->job < 0) return fail(ERROR_INVALID_HANDLE);
    int closed = close(printer->job);
    printer->job = -1;
    printer->page = 0;
    return closed == 0 ? 1 : failFromErrno();
}

int ClosePrinter(void *handle) {
    Printer *printer = handle;
    if (printer == NULL) return fail(ERROR_INVALID_HANDLE);
    if (printer->job >= 0) EndDocPrinter(printer);
    free(printer);
    return 1;
}

/* The job's number is one more than the highest already in the printer's folder. */
int StartDocPrinterW(void *handle, int level, DOC_INFO_1 *info) {
    Printer *printer = handle;
    if (printer == NULL || printer->job >= 0 || level != 1 || info == NULL) return fail(ERROR_INVALID_HANDLE);
    char document[NAME_MAX - 16];
    toUtf8(info->pDocName, document, sizeof document);
    for (char *c = document; *c; c++) {
        if (*c == '/') *c = '_';
    }
    DIR *folder = opendir(printer->folder);
    if (folder == NULL) return failFromErrno();
    int job = 0;
    struct dirent *entry;
    while ((entry = readdir(folder)) != NULL) {
        int number = atoi(entry->d_name);
        if (number > job) job = number;
    }
    closedir(folder);
    char path[PATH_MAX + NAME_MAX + 2];
    do {
        job++;
        snprintf(path, sizeof path, "%s/%d-%s", printer->folder, job, document[0] ? document : "document");
        printer->job = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
    } while (printer->job < 0 && errno == EEXIST);
    return printer->job < 0 ? failFromErrno() : job;
}

int StartPagePrinter(void *handle) {
    Printer *printer = handle;
    if (printer == NULL || printer->job < 0) return fail(ERROR_INVALID_HANDLE);
    printer->page = 1;
    return 1;
}

int EndPagePrinter(void *handle) {
    Printer *printer = handle;
    if (printer == NULL || !printer->page) return fail(ERROR_INVALID_HANDLE);
    printer->page = 0;
    return 1;
}

int WritePrinter(void *handle, const void *bytes, int count, int *written) {
    Printer *printer = handle;
    *written = 0;
    if (printer == NULL || !printer->page) return fail(ERROR_INVALID_HANDLE);
    while (*written < count) {
        ssize_t n = write(printer->job, (const char *)bytes + *written, count - *written);
        if (n < 0) {
            if (errno == EINTR) continue;
            return failFromErrno();
        }
        *written += (int)n;
    }
    return 1;
}
