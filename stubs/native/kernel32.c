/* Stand-in for kernel32's GetPrivateProfileString and WritePrivateProfileString, which up2date
   calls through DllImport("kernel32"): reads and writes real INI files. Mono finds this library as
   libkernel32.so beside up2date.exe; strings come as UTF-8, and '\' in paths is taken as '/'. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static void unix_path(const char *path, char *out, size_t size)
{
	size_t i;
	for (i = 0; path[i] && i + 1 < size; i++)
		out[i] = (path[i] == '\\') ? '/' : path[i];
	out[i] = '\0';
}

static char *trim(char *s)
{
	char *end;
	while (*s == ' ' || *s == '\t') s++;
	end = s + strlen(s);
	while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = '\0';
	return s;
}

/* 1 when the line heads the section, 0 when it heads another, -1 when it is no header. */
static int is_section(char *line, const char *section)
{
	char *s = trim(line), *close;
	if (*s != '[' || !(close = strchr(s, ']'))) return -1;
	*close = '\0';
	return strcasecmp(trim(s + 1), section) == 0;
}

static int copy_out(const char *value, char *ret, int size)
{
	int n = (int)strlen(value);
	if (size <= 0) return 0;
	if (n > size - 1) n = size - 1;
	memcpy(ret, value, n);
	ret[n] = '\0';
	return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
	char file[4096], line[4096], copy[4096];
	int in_section = 0;
	FILE *f;
	unix_path(path, file, sizeof file);
	if (!(f = fopen(file, "r"))) return copy_out(def ? def : "", ret, size);
	while (fgets(line, sizeof line, f)) {
		char *eq;
		strcpy(copy, line);
		int header = is_section(copy, section);
		if (header >= 0) { in_section = header; continue; }
		if (!in_section || !(eq = strchr(line, '='))) continue;
		*eq = '\0';
		if (strcasecmp(trim(line), key) == 0) {
			fclose(f);
			return copy_out(trim(eq + 1), ret, size);
		}
	}
	fclose(f);
	return copy_out(def ? def : "", ret, size);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
	char file[4096], line[4096], copy[4096], name[4096];
	char *out = NULL;
	size_t len = 0;
	int in_section = 0, done = 0;
	FILE *f, *mem = open_memstream(&out, &len);
	unix_path(path, file, sizeof file);
	if ((f = fopen(file, "r"))) {
		while (fgets(line, sizeof line, f)) {
			char *eq;
			strcpy(copy, line);
			int header = is_section(copy, section);
			if (header >= 0) {
				if (in_section && !done && key && value) { fprintf(mem, "%s=%s\n", key, value); done = 1; }
				in_section = header;
				fputs(line, mem);
				continue;
			}
			strcpy(name, line);
			if (in_section && key && (eq = strchr(name, '='))) {
				*eq = '\0';
				if (strcasecmp(trim(name), key) == 0) {
					if (value && !done) fprintf(mem, "%s=%s\n", key, value);
					done = 1;
					continue;
				}
			}
			if (in_section && !key) continue;
			fputs(line, mem);
		}
		fclose(f);
	}
	if (!done && key && value) {
		if (!in_section) fprintf(mem, "[%s]\n", section);
		fprintf(mem, "%s=%s\n", key, value);
	}
	fclose(mem);
	if (!(f = fopen(file, "w"))) { free(out); return 0; }
	fwrite(out, 1, len, f);
	fclose(f);
	free(out);
	return 1;
}
