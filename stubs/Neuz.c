/* Stand-in for the game client Neuz.exe: records the folder and the arguments it was started with
   in neuz_started.txt there, then stays for 10 seconds as a running game would.
   A native program, so that the launcher sees it as "Neuz" (a script shows up as its shell).
   Build: gcc -o "$CLIENT/Neuz.exe" stubs/Neuz.c */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char dir[4096];
    FILE *f = fopen("neuz_started.txt", "a");
    if (f && getcwd(dir, sizeof dir)) {
        fputs(dir, f);
        for (int i = 1; i < argc; i++) fprintf(f, " %s", argv[i]);
        fputc('\n', f);
    }
    if (f) fclose(f);
    sleep(10);
    return 0;
}
