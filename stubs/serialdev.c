/*
 * Stand-in for a WB device on a serial port: `serialdev COM5` opens a pseudo-terminal, links
 * ./COM5 to its slave (under Mono CommMgr opens "COM"+ComIndex relative to the working
 * directory) and answers each packet read from the master with the device of device.c.
 * A packet is what arrives before the line goes quiet. Ended with SIGTERM or SIGINT, it
 * removes the link.
 */
#define _XOPEN_SOURCE 600
#define _DEFAULT_SOURCE
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <termios.h>
#include <unistd.h>

#define QUIET_MS 2
#define ANSWER_DELAY_US 10000

int device_answer(const unsigned char *pkt, int len, unsigned char *out);

static volatile sig_atomic_t stop;

static void on_signal(int sig)
{
    (void)sig;
    stop = 1;
}

int main(int argc, char **argv)
{
    unsigned char pkt[1024], answer[1024];
    struct pollfd pfd;
    struct termios tio;
    int master, slave, len = 0, n;

    if (argc != 2) {
        fprintf(stderr, "usage: serialdev COMn\n");
        return 2;
    }
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) {
        perror("serialdev: pseudo-terminal");
        return 1;
    }
    /* our own slave descriptor keeps the line up while the host closes and reopens the port */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    if (slave < 0 || tcgetattr(slave, &tio)) {
        perror("serialdev: slave");
        return 1;
    }
    cfmakeraw(&tio);
    tcsetattr(slave, TCSANOW, &tio);
    unlink(argv[1]);
    if (symlink(ptsname(master), argv[1])) {
        perror("serialdev: link");
        return 1;
    }
    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);

    pfd.fd = master;
    pfd.events = POLLIN;
    while (!stop) {
        n = poll(&pfd, 1, len > 0 ? QUIET_MS : 100);
        if (n > 0) {
            n = read(master, pkt + len, sizeof(pkt) - len);
            if (n > 0 && (len += n) < (int)sizeof(pkt))
                continue;
        }
        if (len > 0) {
            n = device_answer(pkt, len, answer);
            len = 0;
            if (n > 0) {
                usleep(ANSWER_DELAY_US);
                if (write(master, answer, n) != n)
                    perror("serialdev: write");
            }
        }
    }
    unlink(argv[1]);
    close(slave);
    return 0;
}
