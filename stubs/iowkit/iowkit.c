/*
 * Stand-in for the IOWarrior driver iowkit.dll (a device), built as an ELF shared object under
 * that file name: one IOWarrior40 in I2C mode with one sensor on its bus, as EEHxComm talks to it.
 *
 * Reports, 8 bytes on pipe 1:
 *   1  switches I2C on (byte 1 = 1) or off; no reply.
 *   2  writes: byte 1 holds the flags (0x80 start, 0x40 stop, low three bits the byte count),
 *      then the bytes; after a start the first byte is the address. The reply's byte 1 holds the
 *      count, or bit 7 for a NACK.
 *   3  reads: byte 1 the count, byte 2 the address; replies of up to six data bytes each, byte 1
 *      the count in that reply (bit 7 for a NACK).
 *
 * Which sensor is plugged in is set with IowKitStandInPlug: "" for none (then no IOWarrior is
 * attached either), "EEH110", "EEH210", or the 16 hex digits of an HTE501-family serial number,
 * whose 8th digit tells the part (2 HTE501, 6 HTE301, 4 TEE501, else TEE301).
 *
 * The sensor holds 23.44 degC and 45.68 %RH.
 */
#include <math.h>
#include <string.h>

#define PRODUCT_ID_IOW40 0x1500
#define EEH_ADDRESS 0x40
#define HTE_ADDRESS 0x44
#define REPORT_SIZE 8
#define MAX_REPLIES 64
#define MAX_TRANSFER 64

static const double temperature_c = 23.44;
static const double humidity = 45.68;

enum sensor_kind { NO_SENSOR, SENSOR_EEH110, SENSOR_EEH210, SENSOR_HTE };

static struct {
    int kind;
    int full_scale;                 /* HTE301 and TEE301 encode full-scale counts */
    unsigned char id[8];
    unsigned char registers[256];   /* EEH: memory read by pointer; HTE: configuration registers */
    unsigned char user_register;    /* EEH: resolution bits 0 and 7 */
    int periodic_preset;
} sensor;

static struct {
    int open;
    int i2c_enabled;
    /* the write transfer in progress */
    int in_transfer, acked;
    unsigned char written[MAX_TRANSFER];
    int written_count;
    /* what the sensor gives on the next read */
    unsigned char output[16];
    int output_count;
    /* reply reports waiting for IowKitRead */
    unsigned char replies[MAX_REPLIES][REPORT_SIZE];
    int reply_first, reply_count;
} iow;

static const unsigned char periodic_commands[16][2] = {
    {0x20, 0x32}, {0x20, 0x24}, {0x20, 0x2F}, {0x21, 0x30}, {0x21, 0x26}, {0x21, 0x2D},
    {0x22, 0x36}, {0x22, 0x20}, {0x22, 0x2B}, {0x23, 0x34}, {0x23, 0x22}, {0x23, 0x29},
    {0x27, 0x37}, {0x27, 0x21}, {0x27, 0x2A}, {0x20, 0x1E}};

/* CRC-8, polynomial 0x31, start 0xFF, as calcCRC8OneWireFF. */
static unsigned char crc8(const unsigned char *data, int length)
{
    int crc = 0xFF;
    for (int i = 0; i < length; i++) {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++) crc = (crc & 0x80) ? ((crc << 1) ^ 0x31) & 0xFF : (crc << 1) & 0xFF;
    }
    return (unsigned char)crc;
}

static int hex_digit(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

void IowKitStandInPlug(const char *plugged)
{
    memset(&sensor, 0, sizeof sensor);
    memset(&iow, 0, sizeof iow);
    if (plugged == NULL || plugged[0] == '\0') return;
    if (strcmp(plugged, "EEH110") == 0 || strcmp(plugged, "EEH210") == 0) {
        sensor.kind = plugged[3] == '1' ? SENSOR_EEH110 : SENSOR_EEH210;
        /* serial number fields: d_XXXX_d_d_d */
        const unsigned char serial[6] = {0x03, 0x1A, 0x2B, 0x11, 5, 9};
        const unsigned char eeh110[6] = {0xB3, 0xAE, 0xAF, 0xB2, 0xB0, 0xB1};
        const unsigned char eeh210[6] = {0xA5, 0xA2, 0xA3, 0xA4, 0xA6, 0xA7};
        for (int i = 0; i < 6; i++) sensor.registers[(sensor.kind == SENSOR_EEH110 ? eeh110 : eeh210)[i]] = serial[i];
        return;
    }
    if (strlen(plugged) != 16) return;
    for (int i = 0; i < 8; i++) {
        int high = hex_digit(plugged[2 * i]), low = hex_digit(plugged[2 * i + 1]);
        if (high < 0 || low < 0) return;
        sensor.id[i] = (unsigned char)(high << 4 | low);
    }
    sensor.kind = SENSOR_HTE;
    sensor.full_scale = !(plugged[7] == '2' || plugged[7] == '4');
    sensor.registers[0x08] = 0x07;      /* heater off */
    sensor.registers[0x0F] = 0x09;      /* resolution: T 1, H 1 */
    sensor.registers[0x10] = 20;        /* measuring interval, twentieths of a second, low byte first */
}

static int sensor_address(void)
{
    if (sensor.kind == SENSOR_EEH110 || sensor.kind == SENSOR_EEH210) return EEH_ADDRESS;
    if (sensor.kind == SENSOR_HTE) return HTE_ADDRESS;
    return -1;
}

static void set_output(const unsigned char *data, int count)
{
    memcpy(iow.output, data, count);
    iow.output_count = count;
}

/* A word, high byte first, followed by its CRC. */
static void put_word(unsigned char *out, unsigned int word)
{
    out[0] = (unsigned char)(word >> 8);
    out[1] = (unsigned char)word;
    out[2] = crc8(out, 2);
}

/* EEH: 14-bit counts scaled as EEHxComm scales them, the two low bits left clear. */
static void eeh_measure(unsigned char command)
{
    double count = command == 0xE5 ? (humidity + 6.0) / 125.0 * 65536.0 : (temperature_c + 46.85) / 175.72 * 65536.0;
    unsigned char out[3];
    put_word(out, (unsigned int)lround(count) & 0xFFFC);
    set_output(out, 3);
}

static void eeh_write(const unsigned char *data, int count)
{
    if (count == 1) {
        if (data[0] == 0xE3 || data[0] == 0xE5) eeh_measure(data[0]);
        else if (data[0] == 0xE7) set_output(&sensor.user_register, 1);
        else set_output(&sensor.registers[data[0]], 1);
    } else if (count >= 2) {
        unsigned char scratch = sensor.kind == SENSOR_EEH110 ? 0x01 : 0x41;
        if (data[0] == 0xE6) sensor.user_register = data[1];
        else if (data[0] == scratch) sensor.registers[scratch] = data[1];
    }
}

/* HTE: signed hundredths, or full-scale counts for the 301 parts. */
static unsigned int hte_temperature_word(double t)
{
    if (sensor.full_scale) return (unsigned int)lround((t + 45.0) / 175.0 * 65535.0) & 0xFFFF;
    return (unsigned int)(lround(t * 100.0) & 0xFFFF);
}

static unsigned int hte_humidity_word(double rh)
{
    if (sensor.full_scale) return (unsigned int)lround(rh / 100.0 * 65535.0);
    return (unsigned int)lround(rh * 100.0);
}

static void hte_measure(int dew_point)
{
    double t = temperature_c;
    if (dew_point) {
        double gamma = log(humidity / 100.0) + 17.62 * temperature_c / (243.12 + temperature_c);
        t = 243.12 * gamma / (17.62 - gamma);
    }
    unsigned char out[6];
    put_word(out, hte_temperature_word(t));
    put_word(out + 3, hte_humidity_word(humidity));
    set_output(out, 6);
}

static int hte_register_length(unsigned char reg)
{
    return reg == 0x10 ? 2 : (reg == 0x08 || reg == 0x0F) ? 1 : 0;
}

static void hte_write(const unsigned char *data, int count)
{
    if (count < 2) return;
    unsigned int command = data[0] << 8 | data[1];
    if (command == 0xE000) hte_measure(0);
    else if (command == 0xE016) hte_measure(1);
    else if (command == 0x7029) {
        unsigned char out[9];
        memcpy(out, sensor.id, 8);
        out[8] = crc8(sensor.id, 8);
        set_output(out, 9);
    } else if (command == 0x72A7 && count >= 3) {
        /* register access: the register alone selects it for reading; with data (and its
           CRC over register and data, when sent) it is written */
        unsigned char reg = data[2];
        int length = hte_register_length(reg);
        if (length == 0) return;
        int given = count - 3;
        if (given == length + 1 && crc8(data + 2, length + 1) != data[count - 1]) return;
        if (given == length || given == length + 1) memcpy(&sensor.registers[reg], data + 3, length);
        unsigned char out[3];
        memcpy(out, &sensor.registers[reg], length);
        set_output(out, length);
    } else if (command == 0x2C1B || command == 0x241D) hte_measure(0);
    else {
        for (int i = 0; i < 16; i++) {
            if (data[0] == periodic_commands[i][0] && data[1] == periodic_commands[i][1]) {
                sensor.periodic_preset = i;
                hte_measure(0);
            }
        }
    }
}

/* The write transfer ends (stop or repeated start): the sensor acts on what it got. */
static void end_transfer(void)
{
    if (iow.in_transfer && iow.acked && iow.written_count > 0) {
        if (sensor.kind == SENSOR_HTE) hte_write(iow.written, iow.written_count);
        else eeh_write(iow.written, iow.written_count);
    }
    iow.in_transfer = 0;
    iow.written_count = 0;
}

static void queue_reply(unsigned char report, unsigned char status, const unsigned char *data, int count)
{
    if (iow.reply_count >= MAX_REPLIES) return;
    unsigned char *reply = iow.replies[(iow.reply_first + iow.reply_count++) % MAX_REPLIES];
    memset(reply, 0, REPORT_SIZE);
    reply[0] = report;
    reply[1] = status;
    if (count > 0) memcpy(reply + 2, data, count);
}

static void i2c_write(const unsigned char *report)
{
    int flags = report[1], count = flags & 0x07;
    const unsigned char *data = report + 2;
    if (count > 6) count = 6;
    if (flags & 0x80) {
        end_transfer();
        iow.in_transfer = 1;
        iow.acked = iow.i2c_enabled && count > 0 && (data[0] >> 1) == sensor_address();
        data++;
        count--;
    }
    if (iow.in_transfer && iow.acked) {
        for (int i = 0; i < count && iow.written_count < MAX_TRANSFER; i++) iow.written[iow.written_count++] = data[i];
    }
    int acked = iow.in_transfer && iow.acked;
    queue_reply(2, acked ? (unsigned char)(flags & 0x07) : 0x80, NULL, 0);
    if (flags & 0x40) end_transfer();
}

static void i2c_read(const unsigned char *report)
{
    int count = report[1];
    end_transfer();
    if (!iow.i2c_enabled || (report[2] >> 1) != sensor_address()) {
        queue_reply(3, 0x80, NULL, 0);
        return;
    }
    int done = 0;
    do {
        unsigned char data[6];
        int n = count - done > 6 ? 6 : count - done;
        for (int i = 0; i < n; i++) data[i] = done + i < iow.output_count ? iow.output[done + i] : 0xFF;
        queue_reply(3, (unsigned char)n, data, n);
        done += n;
    } while (done < count);
}

void *IowKitOpenDevice(void)
{
    if (sensor.kind == NO_SENSOR) return NULL;
    iow.open = 1;
    return &iow;
}

void IowKitCloseDevice(void *handle)
{
    if (handle == &iow) iow.open = 0;
}

static int valid(void *handle)
{
    return handle == &iow && iow.open;
}

unsigned int IowKitGetProductId(void *handle)
{
    return valid(handle) ? PRODUCT_ID_IOW40 : 0;
}

unsigned int IowKitGetRevision(void *handle)
{
    return valid(handle) ? 0x1030 : 0;
}

/* The serial number is written as 16-bit wide characters, terminated by a zero. */
int IowKitGetSerialNumber(void *handle, unsigned short *serialNumber)
{
    const char *serial = "00001A2B";
    int i;
    if (!valid(handle)) return 0;
    for (i = 0; serial[i]; i++) serialNumber[i] = (unsigned short)serial[i];
    serialNumber[i] = 0;
    return 1;
}

/* The version text is the driver's own static string. */
const char *IowKitVersion(void)
{
    return "IO-Warrior Kit stand-in";
}

int IowKitSetTimeout(void *handle, unsigned int timeout)
{
    return valid(handle);
}

unsigned int IowKitWrite(void *handle, unsigned int pipe, const unsigned char *buffer, unsigned int length)
{
    if (!valid(handle) || pipe != 1 || length != REPORT_SIZE) return 0;
    switch (buffer[0]) {
    case 1:
        end_transfer();
        iow.i2c_enabled = buffer[1] & 0x01;
        break;
    case 2:
        i2c_write(buffer);
        break;
    case 3:
        i2c_read(buffer);
        break;
    default:
        return 0;
    }
    return length;
}

/* Gives the next reply report; with none waiting the read times out and gives 0. */
unsigned int IowKitRead(void *handle, unsigned int pipe, unsigned char *buffer, unsigned int length)
{
    if (!valid(handle) || pipe != 1 || length != REPORT_SIZE || iow.reply_count == 0) return 0;
    memcpy(buffer, iow.replies[iow.reply_first], REPORT_SIZE);
    iow.reply_first = (iow.reply_first + 1) % MAX_REPLIES;
    iow.reply_count--;
    return length;
}
