/* Stand-in for StrCmpLogicalW of Windows' shlwapi.dll, which NaturalStringComparer
   calls through DllImport. Built by the build with the machine's cc as libshlwapi.so;
   Mono finds it under the DllImport name "shlwapi.dll".
   Compares two UTF-16 strings in natural order: runs of digits by their value,
   the rest case-insensitively (Latin and Cyrillic letters). */
#include <stdint.h>

static int is_digit(uint16_t c)
{
	return c >= '0' && c <= '9';
}

static uint16_t fold(uint16_t c)
{
	if (c >= 'A' && c <= 'Z')
		return c + 32;
	if (c >= 0x0410 && c <= 0x042F)
		return c + 32;
	if (c >= 0x0400 && c <= 0x040F)
		return c + 80;
	return c;
}

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
	while (*a && *b)
	{
		if (is_digit(*a) && is_digit(*b))
		{
			const uint16_t *ea, *eb;
			long na, nb;
			while (*a == '0' && is_digit(a[1]))
				a++;
			while (*b == '0' && is_digit(b[1]))
				b++;
			for (ea = a; is_digit(*ea); ea++);
			for (eb = b; is_digit(*eb); eb++);
			na = ea - a;
			nb = eb - b;
			if (na != nb)
				return na < nb ? -1 : 1;
			for (; a < ea; a++, b++)
				if (*a != *b)
					return *a < *b ? -1 : 1;
			continue;
		}
		if (fold(*a) != fold(*b))
			return fold(*a) < fold(*b) ? -1 : 1;
		a++;
		b++;
	}
	if (*a)
		return 1;
	if (*b)
		return -1;
	return 0;
}
