/* Stand-in for KERNEL32.dll on Linux: only EncodePointer and DecodePointer, which Module1 calls.
 * A pointer is encoded by XOR with a secret drawn once per process; the secret is never zero, so
 * an encoded pointer differs from the plain one and decoding gives the plain one back. */
#include <stdint.h>
#include <sys/random.h>

static uintptr_t secret;

__attribute__((constructor)) static void draw_secret(void)
{
	while (getrandom(&secret, sizeof secret, 0) != sizeof secret || secret == 0)
		;
}

void *EncodePointer(void *ptr)
{
	return (void *)((uintptr_t)ptr ^ secret);
}

void *DecodePointer(void *ptr)
{
	return (void *)((uintptr_t)ptr ^ secret);
}
