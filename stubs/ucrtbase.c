/* Stand-in for ucrtbase.dll on Linux: only _cexit, which Module1 calls. Module1's malloc and free
 * are not defined here: the runtime finds them in the C library this file links against. */
#include <stdio.h>

void _cexit(void)
{
	fflush(NULL);
}
