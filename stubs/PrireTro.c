/* Stand-in for the desktop shell PrireTro.exe, another program not in this repository.
   It starts the helper beside it as its child, passing its own process id, hands it this
   terminal's standard input, output and error, waits, and returns the helper's exit code. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <sys/wait.h>
#include <unistd.h>

int main(void) {
    char self[PATH_MAX], helper[PATH_MAX + 32], parent[32];
    ssize_t length = readlink("/proc/self/exe", self, sizeof self - 1);
    if (length < 0) { perror("readlink"); return 1; }
    self[length] = 0;
    snprintf(helper, sizeof helper, "%s/app/PrireTroNativeHost.exe", dirname(self));
    snprintf(parent, sizeof parent, "%d", (int)getpid());
    pid_t child = fork();
    if (child < 0) { perror("fork"); return 1; }
    if (child == 0) {
        execlp("mono", "mono", helper, "--parent", parent, (char *)NULL);
        perror("mono");
        _exit(127);
    }
    int status;
    if (waitpid(child, &status, 0) < 0) { perror("waitpid"); return 1; }
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
