/* Stand-in for Windows' user32, built off Windows as libuser32.so so that the program's classes
 * load under Mono: only RegisterWindowMessage, which gives the same number for the same name and
 * a new number, counting from 0xC000, for a new name. */
#include <stdlib.h>
#include <string.h>

static char **names;
static int count;

int RegisterWindowMessage(const char *name)
{
    for (int i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return 0xC000 + i;

    names = realloc(names, (count + 1) * sizeof *names);
    names[count] = strdup(name);
    return 0xC000 + count++;
}
