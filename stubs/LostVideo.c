/*
 * Stand-in for the native video player LostVideo.dll, which can't be had here. It renders nothing:
 * a player is the opened video file, always reported as playing until it is stopped.
 * Build: gcc -shared -fPIC -o LostVideo.dll stubs/LostVideo.c (put it beside GarlaVio.exe).
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { FILE *file; } Player;

/* The path comes as UTF-16 (CharSet.Unicode); the file system wants UTF-8. */
static char *utf8(const uint16_t *path)
{
	size_t n = 0, o = 0;
	while (path[n]) n++;
	char *out = malloc(n * 3 + 1);
	for (size_t i = 0; out && i < n; i++) {
		uint32_t c = path[i];
		if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
		if (c < 0x80) out[o++] = c;
		else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
		else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
	}
	if (out) out[o] = 0;
	return out;
}

void *LostVideoStart(void *window, const uint16_t *path, int *error)
{
	(void)window;
	char *name = utf8(path);
	FILE *file = name ? fopen(name, "rb") : NULL;
	*error = file ? 0 : (errno ? errno : ENOMEM);
	free(name);
	if (!file) return NULL;
	Player *player = malloc(sizeof *player);
	if (!player) { fclose(file); *error = ENOMEM; return NULL; }
	player->file = file;
	return player;
}

int LostVideoState(void *player) { return player ? 2 : 1; }

void LostVideoResize(void *player) { (void)player; }

void LostVideoLoop(void *player) { (void)player; }

void LostVideoStop(void *player)
{
	if (!player) return;
	fclose(((Player *)player)->file);
	free(player);
}
