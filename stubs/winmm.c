/* Stand-in for Windows' winmm.dll (no sound device here): PlaySound with
   SND_MEMORY and a RIFF wave writes the wave to the file named by WINMM_OUT. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SND_MEMORY 0x0004

int PlaySound(const unsigned char *data, void *hmod, unsigned int flags)
{
	const char *out = getenv("WINMM_OUT");
	FILE *f;
	unsigned long size;

	if (!(flags & SND_MEMORY) || data == NULL || memcmp(data, "RIFF", 4) != 0)
		return 0;
	size = 8 + (data[4] | data[5] << 8 | data[6] << 16 | (unsigned long)data[7] << 24);
	if (out != NULL && (f = fopen(out, "wb")) != NULL) {
		fwrite(data, 1, size, f);
		fclose(f);
	}
	return 1;
}
