/* The tests' scan target: holds a known int, prints its PID and the int's address, then answers
   each line of input with the int's value, after storing the line's number first unless it is "p".
   It forks first, so that it is not a child of the process that attaches to it. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int value = 1234567;

int main(void)
{
    char line[64];

    if (fork() != 0)
        return 0;
    printf("%d %lx\n", (int)getpid(), (unsigned long)&value);
    fflush(stdout);
    while (fgets(line, sizeof line, stdin)) {
        if (line[0] != 'p')
            value = atoi(line);
        printf("%d\n", value);
        fflush(stdout);
    }
    return 0;
}
