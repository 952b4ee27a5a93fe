/*
 * Stand-in for M8Prt.dll, the maker's native M8 frame library, which can't be had here.
 * It exports only the four functions that M8Prt.cs calls (GetLibVersion, GetLibType,
 * BuildM8Data, UnpackM8Data) and really builds and unpacks M8 frames, without encryption:
 * the seed and token are carried in the header, not used to hide anything.
 *
 * Frame: a 42-byte header (M8_HEADER_SIZE), then the payload. Numbers are big-endian.
 *   [0]      Type            [1]      DataType (the M8_* codes, all below 0x100)
 *   [2..17]  Address (16)    [18..19] Flags
 *   [20..21] Payload length  [22..25] Seed
 *   [26..41] Token (16; zeros when UseToken is 0)
 */
#include <stdint.h>
#include <string.h>

#define MAX_BUFFER_SIZE 2048
#define M8_HEADER_SIZE 42
#define SERIAL_LEN 16
#define M8_ERROR 0x0000
#define M8_LAST_DATA_TYPE 0x0017

#define M8_ERR_NONE 0x0
#define M8_ERR_INVALID_HEADER 0x3
#define M8_ERR_BUFFER_SIZE 0x6
#define M8_ERR_INVALID_DATA_LEN 0x8

/* Same layout as M8Prt.m8_data in M8Prt.cs (sequential, natural alignment). */
typedef struct {
    uint8_t Address[SERIAL_LEN];
    uint8_t Payload[MAX_BUFFER_SIZE];
    uint16_t Payload_Length;
    uint16_t DataType;
    uint16_t Flags;
    uint8_t Type;
} m8_data;

static void put16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)(v >> 8); p[1] = (uint8_t)v; }
static uint16_t get16(const uint8_t *p) { return (uint16_t)((p[0] << 8) | p[1]); }

const char *GetLibVersion(void) { return "1.0-stand-in"; }

const char *GetLibType(void) { return "M8Prt stand-in (no encryption)"; }

uint16_t BuildM8Data(uint8_t *Buffer, uint16_t DataType, const uint8_t *Address, uint16_t Flags,
                     const uint8_t *Payload, uint32_t Seed, uint16_t Payload_Length,
                     uint8_t UseToken, const uint8_t *Token, uint8_t Type)
{
    if (DataType > M8_LAST_DATA_TYPE || Payload_Length > MAX_BUFFER_SIZE - M8_HEADER_SIZE)
        return 0;
    Buffer[0] = Type;
    Buffer[1] = (uint8_t)DataType;
    memcpy(Buffer + 2, Address, SERIAL_LEN);
    put16(Buffer + 18, Flags);
    put16(Buffer + 20, Payload_Length);
    put16(Buffer + 22, (uint16_t)(Seed >> 16));
    put16(Buffer + 24, (uint16_t)Seed);
    if (UseToken)
        memcpy(Buffer + 26, Token, SERIAL_LEN);
    else
        memset(Buffer + 26, 0, SERIAL_LEN);
    memcpy(Buffer + M8_HEADER_SIZE, Payload, Payload_Length);
    return (uint16_t)(M8_HEADER_SIZE + Payload_Length);
}

/* Returns the frame's DataType, or M8_ERROR with M8_Error set. Seed, UseToken and Token are
 * the caller's; the stand-in neither decrypts nor checks them. */
uint16_t UnpackM8Data(const uint8_t *Buffer, uint16_t DataLen, m8_data *Data, uint32_t Seed,
                      uint8_t *M8_Error, uint8_t UseToken, uint8_t *Token)
{
    (void)Seed; (void)UseToken; (void)Token;
    if (DataLen < M8_HEADER_SIZE) {
        *M8_Error = M8_ERR_BUFFER_SIZE;
        return M8_ERROR;
    }
    if (Buffer[1] > M8_LAST_DATA_TYPE) {
        *M8_Error = M8_ERR_INVALID_HEADER;
        return M8_ERROR;
    }
    uint16_t len = get16(Buffer + 20);
    if (len > MAX_BUFFER_SIZE - M8_HEADER_SIZE || M8_HEADER_SIZE + len != DataLen) {
        *M8_Error = M8_ERR_INVALID_DATA_LEN;
        return M8_ERROR;
    }
    Data->Type = Buffer[0];
    Data->DataType = Buffer[1];
    memcpy(Data->Address, Buffer + 2, SERIAL_LEN);
    Data->Flags = get16(Buffer + 18);
    Data->Payload_Length = len;
    memcpy(Data->Payload, Buffer + M8_HEADER_SIZE, len);
    *M8_Error = M8_ERR_NONE;
    return Data->DataType;
}
