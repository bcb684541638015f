/* Stand-in for strcpy_s from Windows' msvcrt.dll, which this machine does not have. Same rules:
   copies source with its terminator when it fits in size bytes; otherwise empties the destination
   and returns an error. */
#include <errno.h>
#include <string.h>

int strcpy_s(char *destination, unsigned int size, const char *source)
{
    size_t length;

    if (destination == NULL || size == 0)
        return EINVAL;
    if (source == NULL)
    {
        destination[0] = '\0';
        return EINVAL;
    }
    length = strlen(source);
    if (length >= size)
    {
        destination[0] = '\0';
        return ERANGE;
    }
    memcpy(destination, source, length + 1);
    return 0;
}
