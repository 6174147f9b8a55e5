/* Stand-in for the game client InfinityRO.exe (a native Unity program that can't be had here).
   Built with gcc as a native program named InfinityRO.exe: it prints the arguments it was
   started with and stays open until it is closed. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
    printf("InfinityRO stand-in started with:");
    for (int i = 1; i < argc; i++) printf(" [%s]", argv[i]);
    printf("\n");
    fflush(stdout);
    for (;;) pause();
}
