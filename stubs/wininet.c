/* Stand-in for the URL cache of wininet.dll on Linux: the cache is the text file named by
 * WININET_CACHE, one URL a line; with no variable or no file, the cache is empty.
 * Errors are set in errno, where Mono reads the last error of a SetLastError import. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ENTRY_SIZE 80 /* INTERNET_CACHE_ENTRY_INFOA as src/IECache.cs lays it out */

typedef struct {
	char **urls;
	int count;
	int next;
} Enumeration;

static int readCache(char ***urls) {
	const char *name = getenv("WININET_CACHE");
	FILE *file = name ? fopen(name, "r") : NULL;
	char *line = NULL;
	size_t size = 0;
	int count = 0;
	*urls = NULL;
	if (!file)
		return 0;
	while (getline(&line, &size, file) > 0) {
		line[strcspn(line, "\r\n")] = 0;
		*urls = realloc(*urls, (count + 1) * sizeof **urls);
		(*urls)[count++] = strdup(line);
	}
	free(line);
	fclose(file);
	return count;
}

static void freeCache(char **urls, int count) {
	while (count)
		free(urls[--count]);
	free(urls);
}

/* Gives the next entry in buf; a buffer that is missing or too small gets the size it needs and skips nothing. */
static int nextEntry(Enumeration *e, char *buf, int *size) {
	char *url;
	int needed;
	if (e->next >= e->count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	needed = ENTRY_SIZE + strlen(e->urls[e->next]) + 1;
	if (!buf || *size < needed) {
		*size = needed;
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	memset(buf, 0, ENTRY_SIZE);
	*(uint32_t *)buf = ENTRY_SIZE;
	url = strcpy(buf + ENTRY_SIZE, e->urls[e->next++]);
	memcpy(buf + 4, &url, sizeof url); /* lpszSourceUrlName */
	*size = needed;
	return 1;
}

int FindCloseUrlCache(Enumeration *e) {
	freeCache(e->urls, e->count);
	free(e);
	return 1;
}

void *FindFirstUrlCacheEntryA(const char *pattern, char *buf, int *size) {
	Enumeration *e = calloc(1, sizeof *e);
	e->count = readCache(&e->urls);
	if (nextEntry(e, buf, size))
		return e;
	FindCloseUrlCache(e);
	return NULL;
}

int FindNextUrlCacheEntryA(Enumeration *e, char *buf, int *size) {
	return nextEntry(e, buf, size);
}

int DeleteUrlCacheEntryA(const char *url) {
	char **urls;
	int count = readCache(&urls), found = 0, i;
	FILE *file = NULL;
	for (i = 0; i < count; i++)
		found |= strcmp(urls[i], url) == 0;
	if (found && (file = fopen(getenv("WININET_CACHE"), "w")))
		for (i = 0; i < count; i++)
			if (strcmp(urls[i], url) != 0)
				fprintf(file, "%s\n", urls[i]);
	if (file)
		fclose(file);
	freeCache(urls, count);
	if (!found)
		errno = ERROR_FILE_NOT_FOUND;
	return found;
}
