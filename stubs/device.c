/*
 * Stand-in for a WB device at address 1, used by libSiUSBXp.so and serialdev.
 * It is no real device: it echoes every valid WBMsg addressed to it.
 *
 * device_answer() takes one packet as the host wrote it and writes the answer to out,
 * returning its length, or 0 when the packet gets no answer:
 *   NETv2 frame (C0, escaped message, C1): a NETv2 frame with the answer;
 *   UPK300 IR packet (55 3D len message 04): 55 3D len answer 06;
 *   UPK300 ID query (55 49 04): 55 49, an identity text, 04.
 * The answer to a WBMsg has Source 1, Dest the request's Source, the same token, command and
 * payload, status 0 and a fresh XOR checksum. Another address or a bad checksum: no answer.
 */
#include <string.h>

#define DEVICE_ADDRESS 1
#define DEVICE_ID "WB device stand-in"

/* Checks the WBMsg in msg[0..len) and writes the echo answer to out; 0 when not answered. */
static int device_reply(const unsigned char *msg, int len, unsigned char *out)
{
    unsigned char checksum = 0;
    int i;

    if (len < 7 || len != 6 + msg[3] + 1 || msg[1] != DEVICE_ADDRESS)
        return 0;
    for (i = 0; i < len - 1; i++)
        checksum ^= msg[i];
    if (checksum != msg[len - 1])
        return 0;

    memcpy(out, msg, len);
    out[0] = DEVICE_ADDRESS;
    out[1] = msg[0];
    out[4] = 0;
    checksum = 0;
    for (i = 0; i < len - 1; i++)
        checksum ^= out[i];
    out[len - 1] = checksum;
    return len;
}

int device_answer(const unsigned char *pkt, int len, unsigned char *out)
{
    unsigned char msg[256], reply[256];
    int i, n = 0, size;

    if (len >= 3 && pkt[0] == 0x55 && pkt[1] == 0x49 && pkt[2] == 0x04) {
        size = strlen(DEVICE_ID);
        out[0] = 0x55;
        out[1] = 0x49;
        memcpy(out + 2, DEVICE_ID, size);
        out[2 + size] = 0x04;
        return size + 3;
    }
    if (len >= 4 && pkt[0] == 0x55 && pkt[1] == 0x3D) {
        size = pkt[2];
        if (len < 3 + size + 1 || pkt[3 + size] != 0x04 || !device_reply(pkt + 3, size, out + 3))
            return 0;
        out[0] = 0x55;
        out[1] = 0x3D;
        out[2] = size;
        out[3 + size] = 0x06;
        return size + 4;
    }

    /* NETv2: bytes before C0 or after C1 are ignored */
    for (i = 0; i < len && pkt[i] != 0xC0; i++)
        ;
    for (i++; i < len && pkt[i] != 0xC1 && n < (int)sizeof(msg); i++)
        msg[n++] = (pkt[i] == 0x7D && ++i < len) ? pkt[i] ^ 0x20 : pkt[i];
    if (i >= len || pkt[i] != 0xC1)
        return 0;
    size = device_reply(msg, n, reply);
    if (size == 0)
        return 0;
    n = 0;
    out[n++] = 0xC0;
    for (i = 0; i < size; i++) {
        if (reply[i] == 0xC0 || reply[i] == 0xC1 || reply[i] == 0x7D) {
            out[n++] = 0x7D;
            out[n++] = reply[i] ^ 0x20;
        } else
            out[n++] = reply[i];
    }
    out[n++] = 0xC1;
    return n;
}
