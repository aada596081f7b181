/*
 * Stand-in for the Windows functions Lorledor Icon calls through P/Invoke, for running it under
 * Mono away from Windows (LorledorIcon.exe.config's dllmap sends the calls here):
 * - kernel32's resource functions that ResourceWriter calls: they read a PE file's resources
 *   (LoadLibraryEx as a data file) and rewrite its resource section (BeginUpdateResource ...
 *   EndUpdateResource). The resource section is written anew where it stands, so only the
 *   sections the loader discards (relocations, debug data) may follow it; other files are refused.
 * - user32's GetFocus, answered with the window Windows Forms itself gives the keyboard focus
 *   under Mono, and shell32's SHChangeNotify, which has nothing to do here.
 * Strings come as UTF-16, as CharSet.Unicode passes them; a type or name below 0x10000 is an
 * ordinal. A failure leaves its Win32 error code in errno, which Mono hands on to
 * Marshal.GetLastWin32Error for calls declared with SetLastError.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
	ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_NOT_ENOUGH_MEMORY = 8,
	ERROR_NOT_SUPPORTED = 50, ERROR_BAD_EXE_FORMAT = 193, ERROR_RESOURCE_TYPE_NOT_FOUND = 1813,
	ERROR_RESOURCE_NAME_NOT_FOUND = 1814
};

typedef uint16_t wchar;
typedef int (*EnumNameProc)(void *module, const void *type, const void *name, intptr_t param);
typedef int (*EnumLangProc)(void *module, const void *type, const void *name, uint16_t lang, intptr_t param);

/* A type or name: an ordinal, or a string (a nul-terminated copy) when str is set. */
typedef struct { uint16_t id; wchar *str; } Key;
typedef struct { Key type, name; uint16_t lang; uint8_t *data; uint32_t size; } Res;

/* Both a module loaded as a data file and an update handle: the file and its resources. */
typedef struct {
	uint8_t *file; size_t size;
	uint32_t opt, dirs, section; /* optional header, data directories, resource section header */
	Res *res; int count, cap;
	char *path;
} Module;

static uint32_t rd16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const uint8_t *p) { return rd16(p) | rd16(p + 2) << 16; }
static void wr16(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; }
static void wr32(uint8_t *p, uint32_t v) { wr16(p, v); wr16(p + 2, v >> 16); }
static uint32_t align(uint32_t v, uint32_t to) { return to ? (v + to - 1) / to * to : v; }
static int is_ordinal(const void *p) { return (uintptr_t)p >> 16 == 0; }
static void *fail(int code) { errno = code; return NULL; }

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }

static char *utf8(const wchar *s)
{
	size_t n = wlen(s);
	char *out = malloc(3 * n + 1), *o = out;
	for (size_t i = 0; out && i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
		else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
		else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
	}
	if (out) *o = 0;
	return out;
}

static int win32_error(int e) { return e == ENOENT || e == ENOTDIR ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED; }

/* Resource names compare as Windows compares them: ignoring the case of ASCII letters. */
static int wcmp(const wchar *a, const wchar *b)
{
	for (;; a++, b++) {
		wchar x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
		if (x != y || !x) return x - y;
	}
}

/* Strings sort before ordinals, as a resource directory lists them. */
static int key_cmp(const Key *a, const Key *b)
{
	if (a->str && b->str) return wcmp(a->str, b->str);
	if (a->str || b->str) return a->str ? -1 : 1;
	return a->id - b->id;
}

static int key_is(const Key *k, const void *p)
{
	return is_ordinal(p) ? !k->str && k->id == (uintptr_t)p : k->str && !wcmp(k->str, p);
}

static Key key_copy(const void *p)
{
	Key k = { 0, NULL };
	if (is_ordinal(p)) k.id = (uintptr_t)p;
	else if ((k.str = malloc(2 * wlen(p) + 2))) memcpy(k.str, p, 2 * wlen(p) + 2);
	return k;
}

static int res_cmp(const void *a, const void *b)
{
	const Res *x = a, *y = b;
	int c = key_cmp(&x->type, &y->type);
	if (!c) c = key_cmp(&x->name, &y->name);
	return c ? c : x->lang - y->lang;
}

static Res *add(Module *m)
{
	if (m->count == m->cap) {
		Res *more = realloc(m->res, (m->cap * 2 + 16) * sizeof(Res));
		if (!more) return NULL;
		m->res = more;
		m->cap = m->cap * 2 + 16;
	}
	memset(&m->res[m->count], 0, sizeof(Res));
	return &m->res[m->count++];
}

static void free_res(Res *r)
{
	free(r->type.str);
	free(r->name.str);
	free(r->data);
}

static void free_module(Module *m)
{
	for (int i = 0; i < m->count; i++) free_res(&m->res[i]);
	free(m->res);
	free(m->file);
	free(m->path);
	free(m);
}

/* The file offset of `len` bytes at `rva`, or 0 when no section holds them; `end` gets the end of
   the section's bytes in the file. */
static uint32_t offset(Module *m, uint32_t rva, uint32_t len, uint32_t *end)
{
	uint8_t *f = m->file;
	int sections = rd16(f + rd32(f + 60) + 6);
	uint32_t first = m->opt + rd16(f + rd32(f + 60) + 20);
	for (int i = 0; i < sections; i++) {
		uint8_t *s = f + first + 40 * i;
		uint32_t va = rd32(s + 12), raw = rd32(s + 20), rawsize = rd32(s + 16);
		if (rva >= va && rva - va < rawsize && len <= rawsize - (rva - va)
			&& (uint64_t)raw + (rva - va) + len <= m->size) {
			if (end) *end = (uint64_t)raw + rawsize < m->size ? raw + rawsize : m->size;
			return raw + (rva - va);
		}
	}
	return 0;
}

/* Reads a directory entry's name: a string lies at an offset from the resource directory. */
static int read_key(Module *m, uint32_t base, uint32_t end, uint32_t field, Key *k)
{
	k->id = field;
	k->str = NULL;
	if (!(field & 0x80000000u)) return 1;
	uint64_t at = (uint64_t)base + (field & 0x7FFFFFFF);
	if (at + 2 > end || at + 2 + 2 * rd16(m->file + at) > end) return 0;
	uint32_t n = rd16(m->file + at);
	if (!(k->str = calloc(n + 1, 2))) return 0;
	memcpy(k->str, m->file + at + 2, 2 * n);
	return 1;
}

/* Lists the directory at `dir` (an offset from `base`); `level` 0 holds types, 1 names, 2 languages. */
static int read_dir(Module *m, uint32_t base, uint32_t end, uint32_t dir, int level, Res *in)
{
	uint8_t *f = m->file;
	if ((uint64_t)base + dir + 16 > end) return 0;
	uint32_t n = rd16(f + base + dir + 12) + rd16(f + base + dir + 14);
	if ((uint64_t)base + dir + 16 + 8 * n > end) return 0;
	for (uint32_t i = 0; i < n; i++) {
		uint8_t *e = f + base + dir + 16 + 8 * i;
		uint32_t field = rd32(e), to = rd32(e + 4);
		Res r = *in;
		if (level == 2) {
			uint64_t at = (uint64_t)base + to;
			uint32_t from;
			if (at + 16 > end || !(from = offset(m, rd32(f + at), rd32(f + at + 4), NULL))) return 0;
			Res *out = add(m);
			if (!out) return 0;
			*out = r;
			out->lang = field;
			out->size = rd32(f + at + 4);
			out->type = key_copy(r.type.str ? (void *)r.type.str : (void *)(uintptr_t)r.type.id);
			out->name = key_copy(r.name.str ? (void *)r.name.str : (void *)(uintptr_t)r.name.id);
			if (!(out->data = malloc(out->size + 1))) return 0;
			memcpy(out->data, f + from, out->size);
			continue;
		}
		Key k;
		if (!(to & 0x80000000u) || !read_key(m, base, end, field, &k)) return 0;
		if (level == 0) r.type = k; else r.name = k;
		int ok = read_dir(m, base, end, to & 0x7FFFFFFF, level + 1, &r);
		free(k.str);
		if (!ok) return 0;
	}
	return 1;
}

/* Reads a PE file and its resources; `writing` also asks that the resource section can be rewritten. */
static Module *open_pe(const wchar *path, int writing)
{
	char *name = utf8(path);
	FILE *file = name ? fopen(name, writing ? "r+b" : "rb") : NULL;
	Module *m = file ? calloc(1, sizeof(Module)) : NULL;
	if (!m) {
		int e = name ? win32_error(errno) : ERROR_NOT_ENOUGH_MEMORY;
		if (file) fclose(file);
		free(name);
		return fail(e);
	}
	m->path = name;
	fseek(file, 0, SEEK_END);
	long size = ftell(file);
	fseek(file, 0, SEEK_SET);
	m->size = size > 0 ? size : 0;
	m->file = malloc(m->size + 1);
	int read = m->file && fread(m->file, 1, m->size, file) == m->size;
	fclose(file);
	if (!read) {
		free_module(m);
		return fail(ERROR_ACCESS_DENIED);
	}

	uint8_t *f = m->file;
	uint32_t pe = m->size >= 64 && f[0] == 'M' && f[1] == 'Z' ? rd32(f + 60) : 0;
	if (!pe || (uint64_t)pe + 24 + 2 > m->size || rd32(f + pe) != 0x00004550) {
		free_module(m);
		return fail(ERROR_BAD_EXE_FORMAT);
	}
	m->opt = pe + 24;
	/* PE32+ widens some fields, so its data directories start 112 bytes in rather than 96. */
	m->dirs = m->opt + (rd16(f + m->opt) == 0x20B ? 112 : 96);
	uint32_t sections = rd16(f + pe + 6), first = m->opt + rd16(f + pe + 20);
	if ((uint64_t)m->dirs + 3 * 8 > m->size || (uint64_t)first + 40 * sections > m->size) {
		free_module(m);
		return fail(ERROR_BAD_EXE_FORMAT);
	}
	uint32_t rva = rd32(f + m->dirs - 4) > 2 ? rd32(f + m->dirs + 16) : 0;
	if (writing) {
		/* The section must hold the resources alone. The sections after it move when it grows, so
		   nothing that runs may point into them: they must be discardable, and lie later in the file. */
		int ok = 0;
		for (uint32_t i = 0; i < sections; i++) {
			uint8_t *h = f + first + 40 * i, *res = f + m->section;
			if (ok)
				ok = rd32(h + 36) & 0x02000000 && (!rd32(h + 20) || rd32(h + 20) >= rd32(res + 20) + rd32(res + 16));
			else if (rva && rd32(h + 12) == rva && rd32(h + 20))
				ok = 1, m->section = h - f;
		}
		if (!ok) {
			free_module(m);
			return fail(ERROR_NOT_SUPPORTED);
		}
	}
	/* Offsets inside the directory may reach to the end of the section that holds it. */
	uint32_t end, base = rva ? offset(m, rva, 16, &end) : 0;
	if (base) {
		Res none = { { 0, NULL }, { 0, NULL }, 0, NULL, 0 };
		if (!read_dir(m, base, end, 0, 0, &none)) {
			free_module(m);
			return fail(ERROR_BAD_EXE_FORMAT);
		}
	}
	return m;
}

void *LoadLibraryEx(const wchar *path, void *file, uint32_t flags)
{
	/* Only data files: nothing here could run the module's code. */
	return open_pe(path, 0);
}

int FreeLibrary(void *module)
{
	free_module(module);
	return 1;
}

int EnumResourceNames(void *module, const void *type, EnumNameProc proc, intptr_t param)
{
	Module *m = module;
	Res *last = NULL;
	for (int i = 0; i < m->count; i++) {
		Res *r = &m->res[i];
		if (!key_is(&r->type, type) || (last && !key_cmp(&last->name, &r->name))) continue;
		last = r;
		if (!proc(m, type, r->name.str ? (void *)r->name.str : (void *)(uintptr_t)r->name.id, param))
			return 0;
	}
	errno = last ? 0 : ERROR_RESOURCE_TYPE_NOT_FOUND;
	return last != NULL;
}

int EnumResourceLanguages(void *module, const void *type, const void *name, EnumLangProc proc, intptr_t param)
{
	Module *m = module;
	int found = 0;
	for (int i = 0; i < m->count; i++) {
		Res *r = &m->res[i];
		if (!key_is(&r->type, type) || !key_is(&r->name, name)) continue;
		found = 1;
		if (!proc(m, type, name, r->lang, param)) return 0;
	}
	errno = found ? 0 : ERROR_RESOURCE_NAME_NOT_FOUND;
	return found;
}

void *FindResourceEx(void *module, const void *type, const void *name, uint16_t lang)
{
	Module *m = module;
	for (int i = 0; i < m->count; i++) {
		Res *r = &m->res[i];
		if (key_is(&r->type, type) && key_is(&r->name, name) && r->lang == lang) return r;
	}
	return fail(ERROR_RESOURCE_NAME_NOT_FOUND);
}

void *LoadResource(void *module, void *info) { return info ? ((Res *)info)->data : NULL; }
void *LockResource(void *data) { return data; }
uint32_t SizeofResource(void *module, void *info) { return info ? ((Res *)info)->size : 0; }

void *BeginUpdateResource(const wchar *path, int deleteExisting)
{
	Module *m = open_pe(path, 1);
	for (int i = 0; m && deleteExisting && i < m->count; i++) free_res(&m->res[i]);
	if (m && deleteExisting) m->count = 0;
	return m;
}

/* Adds or replaces a resource; no data removes it. */
int UpdateResource(void *update, const void *type, const void *name, uint16_t lang, const void *data, uint32_t size)
{
	Module *m = update;
	Res *r = NULL;
	for (int i = 0; i < m->count && !r; i++)
		if (key_is(&m->res[i].type, type) && key_is(&m->res[i].name, name) && m->res[i].lang == lang)
			r = &m->res[i];
	if (!data) {
		if (r) {
			free_res(r);
			*r = m->res[--m->count];
		}
		return 1;
	}
	uint8_t *copy = malloc(size + 1);
	if (copy && !r && (r = add(m))) {
		r->type = key_copy(type);
		r->name = key_copy(name);
		r->lang = lang;
	}
	if (!copy || !r) {
		free(copy);
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return 0;
	}
	free(r->data);
	memcpy(copy, data, size);
	r->data = copy;
	r->size = size;
	return 1;
}

/* Where the new section's parts go while it is written. */
typedef struct { uint8_t *b; uint32_t dirs, entries, strings, data, rva; } Out;

/* The end of the run of resources from `i` that share the key at `level`. */
static int run(Res *r, int i, int end, int level)
{
	int j = i + 1;
	while (level < 2 && j < end && !key_cmp(&r[i].type, &r[j].type) && (!level || !key_cmp(&r[i].name, &r[j].name))) j++;
	return j;
}

static uint32_t put_key(Out *o, const Key *k)
{
	if (!k->str) return k->id;
	uint32_t at = o->strings, n = wlen(k->str);
	wr16(o->b + at, n);
	memcpy(o->b + at + 2, k->str, 2 * n);
	o->strings += 2 + 2 * n;
	return at | 0x80000000u;
}

/* Writes the directory for resources [a, end) at `level` and returns its offset. */
static uint32_t put_dir(Out *o, Res *r, int a, int end, int level)
{
	int named = 0, ids = 0;
	for (int i = a; i < end; i = run(r, i, end, level)) {
		if (level < 2 && (level ? r[i].name.str : r[i].type.str)) named++;
		else ids++;
	}
	uint32_t dir = o->dirs;
	o->dirs += 16 + 8 * (named + ids);
	wr16(o->b + dir + 12, named);
	wr16(o->b + dir + 14, ids);
	uint8_t *e = o->b + dir + 16;
	for (int i = a, j; i < end; i = j, e += 8) {
		j = run(r, i, end, level);
		if (level == 2) {
			uint32_t at = o->entries;
			o->entries += 16;
			o->data = align(o->data, 8);
			wr32(e, r[i].lang);
			wr32(e + 4, at);
			wr32(o->b + at, o->rva + o->data);
			wr32(o->b + at + 4, r[i].size);
			memcpy(o->b + o->data, r[i].data, r[i].size);
			o->data += r[i].size;
		} else {
			wr32(e, put_key(o, level ? &r[i].name : &r[i].type));
			wr32(e + 4, put_dir(o, r, i, j, level + 1) | 0x80000000u);
		}
	}
	return dir;
}

int EndUpdateResource(void *update, int discard)
{
	Module *m = update;
	if (discard) {
		free_module(m);
		return 1;
	}
	qsort(m->res, m->count, sizeof(Res), res_cmp);
	/* Directories first, then the data entries, the names and the data itself. */
	uint32_t dirs = 16, strings = 0, data = 0;
	for (int t = 0, u; t < m->count; t = u) {
		u = run(m->res, t, m->count, 0);
		dirs += 8 + 16;
		if (m->res[t].type.str) strings += 2 + 2 * wlen(m->res[t].type.str);
		for (int n = t, o; n < u; n = o) {
			o = run(m->res, n, u, 1);
			dirs += 8 + 16 + 8 * (o - n);
			if (m->res[n].name.str) strings += 2 + 2 * wlen(m->res[n].name.str);
		}
	}
	for (int i = 0; i < m->count; i++) data += align(m->res[i].size, 8);

	uint8_t *f = m->file, *s = f + m->section;
	uint32_t raw = rd32(s + 20), oldsize = rd32(s + 16), rva = rd32(s + 12);
	uint32_t tail = raw + oldsize < m->size ? m->size - (raw + oldsize) : 0;
	Out o = { NULL, 0, dirs, dirs + 16 * m->count, align(dirs + 16 * m->count + strings, 8), rva };
	uint32_t total = o.data + data, size = align(total, rd32(f + m->opt + 36));
	if (raw > m->size || !(o.b = calloc(1, (size_t)raw + size + tail))) {
		free_module(m);
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return 0;
	}
	memcpy(o.b, f, raw);
	memcpy(o.b + raw + size, f + raw + oldsize, tail);
	o.b += raw;
	put_dir(&o, m->res, 0, m->count, 0);
	o.b -= raw;

	/* The headers follow the section's new size; whatever lay past it, in the file and in memory,
	   moves with it. */
	uint8_t *n = o.b + m->section, *opt = o.b + m->opt, *pe = o.b + rd32(o.b + 60), *dd = o.b + m->dirs;
	uint32_t salign = rd32(opt + 32), oldend = align(rva + rd32(n + 8), salign), sections = rd16(pe + 6);
	int32_t moved = size - oldsize, shift = align(rva + o.data, salign) - oldend;
	wr32(n + 8, o.data);
	wr32(n + 16, size);
	for (uint8_t *h = n + 40; h < o.b + m->opt + rd16(pe + 20) + 40 * sections; h += 40) {
		wr32(h + 12, rd32(h + 12) + shift);
		if (rd32(h + 20)) wr32(h + 20, rd32(h + 20) + moved);
	}
	for (uint32_t i = 0; i < rd32(dd - 4) && i < 16; i++)
		if (i != 4 && rd32(dd + 8 * i) >= oldend) wr32(dd + 8 * i, rd32(dd + 8 * i) + shift);
	uint8_t *last = o.b + m->opt + rd16(pe + 20) + 40 * (sections - 1);
	wr32(opt + 8, rd32(opt + 8) + moved);
	wr32(opt + 56, align(rd32(last + 12) + rd32(last + 8), salign));
	wr32(dd + 20, o.data);
	/* The symbol table and the certificate are found by file offset. */
	if (rd32(pe + 12) >= raw + oldsize) wr32(pe + 12, rd32(pe + 12) + moved);
	if (rd32(dd - 4) > 4 && rd32(dd + 32) >= raw + oldsize) wr32(dd + 32, rd32(dd + 32) + moved);

	FILE *file = fopen(m->path, "wb");
	int ok = file && fwrite(o.b, 1, (size_t)raw + size + tail, file) == (size_t)raw + size + tail;
	int e = win32_error(errno);
	if (file && fclose(file)) ok = 0;
	free(o.b);
	free_module(m);
	errno = ok ? 0 : e;
	return ok;
}

/* Windows Forms keeps the focus itself under Mono: its XplatUI.GetFocus() is asked through the
 * embedding functions the mono program exports. 0 where they are not to be had. */
intptr_t GetFocus(void)
{
	void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
	void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
	void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
	if (!image_loaded || !class_from_name || !method_from_name || !invoke || !unbox) return 0;
	void *image = image_loaded("System.Windows.Forms"), *exc = NULL;
	void *xplat = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
	void *method = xplat ? method_from_name(xplat, "GetFocus", 0) : NULL;
	void *handle = method ? invoke(method, NULL, NULL, &exc) : NULL;
	return handle && !exc ? *(intptr_t *)unbox(handle) : 0;
}

/* There is no Explorer here to tell of a change. */
void SHChangeNotify(int event, int flags, const void *item1, const void *item2) { }
