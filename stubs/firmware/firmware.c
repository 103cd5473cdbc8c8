/* Stand-in for the board's firmware: embeds Mono, registers the natives of the USB host library
 * (GHIElectronics.NETMF.USBHost) and runs the Main of the assembly named on the command line.
 *
 * The board's USB host port is the folder named by USBH_PORTS: an entry named <type>-<anything>
 * (type Serial, Mouse or Printer, as in USBH_DeviceType) is a plugged device whose target is the
 * entry itself or what it links to; removing the entry unplugs it. Serial targets are serial
 * lines (ttys), mouse targets give 4-byte reports, printer targets take what is printed. */
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/exception.h>
#include <mono/metadata/mono-config.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define NS "GHIElectronics.NETMF.USBHost."
#define MAX_DEVICES 64
#define FIRST_DEVICE_ID 100
#define PORT_NUMBER 1

/* Values of USBH_DeviceType and USBH_ERROR. */
enum { TYPE_NONE, TYPE_SERIAL, TYPE_MOUSE, TYPE_PRINTER, TYPE_COUNT };
static const char *type_names[TYPE_COUNT] = { NULL, "Serial", "Mouse", "Printer" };
enum { ERROR_NONE, ERROR_UNKNOWN_DEVICE, ERROR_OPEN_FAILED };
/* Values of USBH_PrinterStatus: the port status bits of the USB printer class. */
enum { PRINTER_NOT_ERROR = 0x08, PRINTER_SELECTED = 0x10 };

/* A plugged entry; id 0 marks one that connected badly. */
struct device { char name[NAME_MAX + 1]; char path[PATH_MAX]; unsigned id; int seen; };
static struct device devices[MAX_DEVICES];
static int device_count, reset_requested, last_error;
static unsigned next_id = FIRST_DEVICE_ID;

/* A target opened by a driver's Init; the driver keeps its index + 1 in its ...ID field. */
struct handle { int used, fd, failed, got, x, y, min_x, max_x, min_y, max_y; float scale; unsigned char report[4]; };
static struct handle handles[MAX_DEVICES];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static MonoDomain *domain;
static MonoMethod *raise_method;

static void fail(const char *what) {
    char message[512];
    snprintf(message, sizeof message, "%s: %s", what, strerror(errno));
    mono_raise_exception(mono_get_exception_io(message));
}

/* --- USBHostController --- */

static void raise_event(unsigned event, unsigned data1, unsigned data2) {
    void *args[] = { &event, &data1, &data2 };
    MonoObject *exception = NULL;
    mono_runtime_invoke(raise_method, NULL, args, &exception);
    if (exception)
        mono_print_unhandled_exception(exception);
}

static int entry_type(const char *name) {
    for (int type = TYPE_SERIAL; type < TYPE_COUNT; type++) {
        size_t length = strlen(type_names[type]);
        if (strncmp(name, type_names[type], length) == 0 && name[length] == '-')
            return type;
    }
    return TYPE_NONE;
}

struct event { unsigned id, data1, data2; };

/* Scans the ports folder, as the board raises its events: connect (100, id, type << 8 |
 * interface), disconnect (2, 2, id) and bad connection (3, 3, port). */
static void *watch_ports(void *folder) {
    mono_thread_attach(domain);
    for (;;) {
        struct event events[2 * MAX_DEVICES];
        int count = 0;
        pthread_mutex_lock(&lock);
        if (reset_requested) {
            for (int i = 0; i < device_count; i++)
                if (devices[i].id)
                    events[count++] = (struct event){ 2, 2, devices[i].id };
            device_count = reset_requested = 0;
        }
        for (int i = 0; i < device_count; i++)
            devices[i].seen = 0;
        DIR *dir = opendir(folder);
        for (struct dirent *entry; dir && (entry = readdir(dir));) {
            int i = 0;
            while (i < device_count && strcmp(devices[i].name, entry->d_name) != 0)
                i++;
            if (i < device_count)
                devices[i].seen = 1;
            if (i < device_count || entry->d_name[0] == '.' || device_count == MAX_DEVICES)
                continue;
            struct device *device = &devices[device_count++];
            snprintf(device->name, sizeof device->name, "%s", entry->d_name);
            snprintf(device->path, sizeof device->path, "%s/%s", (char *)folder, entry->d_name);
            device->seen = 1;
            device->id = 0;
            int type = entry_type(device->name);
            if (type == TYPE_NONE)
                last_error = ERROR_UNKNOWN_DEVICE;
            else if (access(device->path, type == TYPE_PRINTER ? W_OK : R_OK) != 0)
                last_error = ERROR_OPEN_FAILED;
            else
                device->id = next_id++;
            if (device->id)
                events[count++] = (struct event){ 100, device->id, type << 8 | 0 };
            else
                events[count++] = (struct event){ 3, 3, PORT_NUMBER };
        }
        if (dir)
            closedir(dir);
        for (int i = device_count - 1; i >= 0; i--)
            if (!devices[i].seen) {
                if (devices[i].id)
                    events[count++] = (struct event){ 2, 2, devices[i].id };
                devices[i] = devices[--device_count];
            }
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < count; i++)
            raise_event(events[i].id, events[i].data1, events[i].data2);
        usleep(50 * 1000);
    }
    return NULL;
}

static void Controller_InternalStart(void) {
    const char *folder = getenv("USBH_PORTS");
    if (!folder) {
        fprintf(stderr, "firmware: USBH_PORTS is not set, so no USB device will connect\n");
        return;
    }
    MonoImage *image = mono_assembly_get_image(mono_assembly_loaded(mono_assembly_name_new("GHIElectronics.NETMF.System")));
    raise_method = mono_class_get_method_from_name(mono_class_from_name(image, "GHIElectronics.NETMF.System", "InternalEvent"), "Raise", 3);
    domain = mono_domain_get();
    pthread_t thread;
    pthread_create(&thread, NULL, watch_ports, strdup(folder));
    pthread_detach(thread);
}

static void Controller_Reset(void) {
    pthread_mutex_lock(&lock);
    reset_requested = 1;
    pthread_mutex_unlock(&lock);
}

static int32_t Controller_GetLastError(void) {
    return last_error;
}

static void Controller_GetDeviceParams(uint32_t id, uint16_t *vendor_id, uint16_t *product_id, uint8_t *port_number) {
    if (id < FIRST_DEVICE_ID || id >= next_id)
        mono_raise_exception(mono_get_exception_argument("ID", "no device was given this ID"));
    *vendor_id = 0;
    *product_id = 0;
    *port_number = PORT_NUMBER;
}

/* --- Driver handles --- */

static MonoClassField *id_field(MonoObject *self, const char *name) {
    return mono_class_get_field_from_name(mono_object_get_class(self), name);
}

static void open_handle(MonoObject *self, const char *field, unsigned id, int flags) {
    char path[PATH_MAX] = "";
    pthread_mutex_lock(&lock);
    for (int i = 0; i < device_count; i++)
        if (devices[i].id == id)
            strcpy(path, devices[i].path);
    pthread_mutex_unlock(&lock);
    if (!path[0])
        mono_raise_exception(mono_get_exception_invalid_operation("the device is not connected"));
    int fd = open(path, flags | O_NOCTTY | O_NONBLOCK);
    if (fd < 0)
        fail(path);
    pthread_mutex_lock(&lock);
    unsigned index = 0;
    while (index < MAX_DEVICES && handles[index].used)
        index++;
    if (index < MAX_DEVICES)
        handles[index] = (struct handle){ .used = 1, .fd = fd, .scale = 1, .min_x = INT_MIN, .max_x = INT_MAX, .min_y = INT_MIN, .max_y = INT_MAX };
    pthread_mutex_unlock(&lock);
    if (index == MAX_DEVICES) {
        close(fd);
        mono_raise_exception(mono_get_exception_invalid_operation("too many open devices"));
    }
    index++;
    mono_field_set_value(self, id_field(self, field), &index);
}

static struct handle *get_handle(MonoObject *self, const char *field) {
    unsigned index = 0;
    mono_field_get_value(self, id_field(self, field), &index);
    if (!index)
        mono_raise_exception(mono_get_exception_invalid_operation("the device is not open"));
    return &handles[index - 1];
}

static void close_handle(MonoObject *self, const char *field) {
    unsigned index = 0;
    mono_field_get_value(self, id_field(self, field), &index);
    if (!index)
        return;
    pthread_mutex_lock(&lock);
    close(handles[index - 1].fd);
    handles[index - 1].used = 0;
    pthread_mutex_unlock(&lock);
}

/* The bytes of buffer[offset .. offset + count). */
static char *span(MonoArray *buffer, int32_t offset, int32_t count) {
    if (offset < 0 || count < 0 || (uintptr_t)offset + count > mono_array_length(buffer))
        mono_raise_exception(mono_get_exception_argument_out_of_range("count"));
    return mono_array_addr(buffer, char, offset);
}

/* Writes or reads what the target takes or holds now, without blocking. */
static int32_t transfer(struct handle *handle, MonoArray *buffer, int32_t offset, int32_t count, int writing) {
    char *bytes = span(buffer, offset, count);
    ssize_t done = writing ? write(handle->fd, bytes, count) : read(handle->fd, bytes, count);
    handle->failed = done < 0 && errno != EAGAIN;
    return done > 0 ? done : 0;
}

/* --- USBH_SerialUSB: the target is a serial line --- */

static const struct { int rate; speed_t speed; } speeds[] = {
    { 300, B300 }, { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 },
    { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 }, { 921600, B921600 },
};

static struct termios line_settings(MonoObject *self) {
    struct termios settings;
    if (tcgetattr(get_handle(self, "serialUSBID")->fd, &settings) != 0)
        fail("tcgetattr");
    return settings;
}

static void apply(MonoObject *self, struct termios *settings) {
    if (tcsetattr(get_handle(self, "serialUSBID")->fd, TCSANOW, settings) != 0)
        fail("tcsetattr");
}

static void set_baudrate(struct termios *settings, int32_t rate) {
    size_t i = 0;
    while (i < sizeof speeds / sizeof speeds[0] && speeds[i].rate != rate)
        i++;
    if (i == sizeof speeds / sizeof speeds[0])
        mono_raise_exception(mono_get_exception_argument_out_of_range("Baudrate"));
    cfsetispeed(settings, speeds[i].speed);
    cfsetospeed(settings, speeds[i].speed);
}

/* System.IO.Ports.Parity: None, Odd, Even, Mark, Space. */
static void set_parity(struct termios *settings, int32_t parity) {
    static const tcflag_t flags[] = { 0, PARENB | PARODD, PARENB, PARENB | CMSPAR | PARODD, PARENB | CMSPAR };
    if ((uint32_t)parity >= sizeof flags / sizeof flags[0])
        mono_raise_exception(mono_get_exception_argument_out_of_range("Parity"));
    settings->c_cflag = (settings->c_cflag & ~(PARENB | PARODD | CMSPAR)) | flags[parity];
}

static void set_data_bits(struct termios *settings, int32_t bits) {
    static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
    if (bits < 5 || bits > 8)
        mono_raise_exception(mono_get_exception_argument_out_of_range("DataBits"));
    settings->c_cflag = (settings->c_cflag & ~CSIZE) | sizes[bits - 5];
}

/* System.IO.Ports.StopBits: None, One, Two, OnePointFive; the line takes 1.5 as two. */
static void set_stop_bits(struct termios *settings, int32_t stop_bits) {
    if (stop_bits < 1 || stop_bits > 3)
        mono_raise_exception(mono_get_exception_argument_out_of_range("StopBits"));
    settings->c_cflag = stop_bits == 1 ? settings->c_cflag & ~CSTOPB : settings->c_cflag | CSTOPB;
}

/* System.IO.Ports.Handshake: bit 0 XOnXOff, bit 1 RequestToSend. */
static void set_handshake(struct termios *settings, int32_t handshake) {
    settings->c_iflag = handshake & 1 ? settings->c_iflag | IXON | IXOFF : settings->c_iflag & ~(IXON | IXOFF);
    settings->c_cflag = handshake & 2 ? settings->c_cflag | CRTSCTS : settings->c_cflag & ~CRTSCTS;
}

static void Serial_Init(MonoObject *self, uint32_t id, uint8_t interface_index, uint8_t type, int32_t baudrate, uint32_t parity, int32_t data_bits, uint32_t stop_bits) {
    open_handle(self, "serialUSBID", id, O_RDWR);
    struct termios settings = line_settings(self);
    cfmakeraw(&settings);
    settings.c_cflag |= CLOCAL | CREAD;
    set_baudrate(&settings, baudrate);
    set_parity(&settings, parity);
    set_data_bits(&settings, data_bits);
    set_stop_bits(&settings, stop_bits);
    apply(self, &settings);
}

static void Serial_Finalize(MonoObject *self) { close_handle(self, "serialUSBID"); }

static int32_t Serial_Write(MonoObject *self, MonoArray *buffer, int32_t offset, int32_t count) {
    return transfer(get_handle(self, "serialUSBID"), buffer, offset, count, 1);
}

static int32_t Serial_Read(MonoObject *self, MonoArray *buffer, int32_t offset, int32_t count) {
    return transfer(get_handle(self, "serialUSBID"), buffer, offset, count, 0);
}

static void Serial_DiscardInBuffer(MonoObject *self) { tcflush(get_handle(self, "serialUSBID")->fd, TCIFLUSH); }
static void Serial_DiscardOutBuffer(MonoObject *self) { tcflush(get_handle(self, "serialUSBID")->fd, TCOFLUSH); }
static void Serial_Flush(MonoObject *self) { tcdrain(get_handle(self, "serialUSBID")->fd); }

static int32_t Serial_GetBaudrate(MonoObject *self) {
    struct termios settings = line_settings(self);
    for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
        if (speeds[i].speed == cfgetospeed(&settings))
            return speeds[i].rate;
    return 0;
}

static int32_t Serial_GetDataBits(MonoObject *self) {
    tcflag_t size = line_settings(self).c_cflag & CSIZE;
    return size == CS5 ? 5 : size == CS6 ? 6 : size == CS7 ? 7 : 8;
}

static uint32_t Serial_GetHandshake(MonoObject *self) {
    struct termios settings = line_settings(self);
    return (settings.c_iflag & IXON ? 1 : 0) | (settings.c_cflag & CRTSCTS ? 2 : 0);
}

static uint32_t Serial_GetParity(MonoObject *self) {
    tcflag_t flags = line_settings(self).c_cflag;
    if (!(flags & PARENB))
        return 0;
    return flags & CMSPAR ? (flags & PARODD ? 3 : 4) : (flags & PARODD ? 1 : 2);
}

static uint32_t Serial_GetStopBits(MonoObject *self) { return line_settings(self).c_cflag & CSTOPB ? 2 : 1; }

static void change(MonoObject *self, void (*set)(struct termios *, int32_t), int32_t value) {
    struct termios settings = line_settings(self);
    set(&settings, value);
    apply(self, &settings);
}

static void Serial_SetBaudrate(MonoObject *self, int32_t value) { change(self, set_baudrate, value); }
static void Serial_SetDataBits(MonoObject *self, int32_t value) { change(self, set_data_bits, value); }
static void Serial_SetHandshake(MonoObject *self, uint32_t value) { change(self, set_handshake, value); }
static void Serial_SetParity(MonoObject *self, uint32_t value) { change(self, set_parity, value); }
static void Serial_SetStopBits(MonoObject *self, uint32_t value) { change(self, set_stop_bits, value); }

/* --- USBH_Mouse: the target gives reports of buttons, dx, dy and wheel --- */

static long clamp(long value, long min, long max) { return value < min ? min : value > max ? max : value; }

static void place_cursor(struct handle *mouse, long x, long y) {
    mouse->x = clamp(x, mouse->min_x, mouse->max_x);
    mouse->y = clamp(y, mouse->min_y, mouse->max_y);
}

static void Mouse_Init(MonoObject *self, uint32_t id, uint8_t interface_index) { open_handle(self, "mouseID", id, O_RDONLY); }
static void Mouse_Finalize(MonoObject *self) { close_handle(self, "mouseID"); }
static void Mouse_Scale(MonoObject *self, float value) { get_handle(self, "mouseID")->scale = value; }

static void Mouse_SetCursorBounds(MonoObject *self, int32_t min_x, int32_t max_x, int32_t min_y, int32_t max_y) {
    struct handle *mouse = get_handle(self, "mouseID");
    mouse->min_x = min_x;
    mouse->max_x = max_x;
    mouse->min_y = min_y;
    mouse->max_y = max_y;
    place_cursor(mouse, mouse->x, mouse->y);
}

static void Mouse_SetCursor(MonoObject *self, int32_t x, int32_t y) { place_cursor(get_handle(self, "mouseID"), x, y); }

static MonoBoolean Mouse_Process(MonoObject *self, int32_t *dx, int32_t *dy, int32_t *dw, int32_t *cx, int32_t *cy, uint32_t *buttons) {
    struct handle *mouse = get_handle(self, "mouseID");
    ssize_t got = read(mouse->fd, mouse->report + mouse->got, sizeof mouse->report - mouse->got);
    if (got > 0)
        mouse->got += got;
    if (mouse->got < (int)sizeof mouse->report)
        return 0;
    mouse->got = 0;
    *buttons = mouse->report[0];
    *dx = (signed char)mouse->report[1];
    *dy = (signed char)mouse->report[2];
    *dw = (signed char)mouse->report[3];
    place_cursor(mouse, mouse->x + (long)(*dx * mouse->scale), mouse->y + (long)(*dy * mouse->scale));
    *cx = mouse->x;
    *cy = mouse->y;
    return 1;
}

/* --- USBH_Printer: the target takes what is printed, appended --- */

static void Printer_Init(MonoObject *self, uint32_t id, uint8_t interface_index) { open_handle(self, "printerID", id, O_WRONLY | O_APPEND); }
static void Printer_Finalize(MonoObject *self) { close_handle(self, "printerID"); }
static void Printer_Reset(MonoObject *self) { get_handle(self, "printerID")->failed = 0; }

static int32_t Printer_GetStatus(MonoObject *self) {
    return PRINTER_SELECTED | (get_handle(self, "printerID")->failed ? 0 : PRINTER_NOT_ERROR);
}

static int32_t Printer_SendData(MonoObject *self, MonoArray *buffer, int32_t offset, int32_t count) {
    return transfer(get_handle(self, "printerID"), buffer, offset, count, 1);
}

static const struct { const char *name; const void *function; } natives[] = {
    { NS "USBHostController::InternalStart", Controller_InternalStart },
    { NS "USBHostController::Reset", Controller_Reset },
    { NS "USBHostController::GetLastError", Controller_GetLastError },
    { NS "USBHostController::GetDeviceParams", Controller_GetDeviceParams },
    { NS "USBH_SerialUSB::Init", Serial_Init },
    { NS "USBH_SerialUSB::Finalize", Serial_Finalize },
    { NS "USBH_SerialUSB::Write_Helper", Serial_Write },
    { NS "USBH_SerialUSB::Read_Helper", Serial_Read },
    { NS "USBH_SerialUSB::DiscardInBuffer", Serial_DiscardInBuffer },
    { NS "USBH_SerialUSB::DiscardOutBuffer", Serial_DiscardOutBuffer },
    { NS "USBH_SerialUSB::Flush", Serial_Flush },
    { NS "USBH_SerialUSB::get_Baudrate", Serial_GetBaudrate },
    { NS "USBH_SerialUSB::set_Baudrate", Serial_SetBaudrate },
    { NS "USBH_SerialUSB::get_DataBits", Serial_GetDataBits },
    { NS "USBH_SerialUSB::set_DataBits", Serial_SetDataBits },
    { NS "USBH_SerialUSB::GetHandshake", Serial_GetHandshake },
    { NS "USBH_SerialUSB::SetHandshake", Serial_SetHandshake },
    { NS "USBH_SerialUSB::GetPaity", Serial_GetParity },
    { NS "USBH_SerialUSB::SetPaity", Serial_SetParity },
    { NS "USBH_SerialUSB::GetStopBits", Serial_GetStopBits },
    { NS "USBH_SerialUSB::SetStopBits", Serial_SetStopBits },
    { NS "USBH_Mouse::MouseInit", Mouse_Init },
    { NS "USBH_Mouse::Finalize", Mouse_Finalize },
    { NS "USBH_Mouse::Scale", Mouse_Scale },
    { NS "USBH_Mouse::SetCursorBounds", Mouse_SetCursorBounds },
    { NS "USBH_Mouse::SetCursor", Mouse_SetCursor },
    { NS "USBH_Mouse::Process", Mouse_Process },
    { NS "USBH_Printer::Init", Printer_Init },
    { NS "USBH_Printer::Finalize", Printer_Finalize },
    { NS "USBH_Printer::GetStatus", Printer_GetStatus },
    { NS "USBH_Printer::Reset", Printer_Reset },
    { NS "USBH_Printer::SendData_Helper", Printer_SendData },
};

int main(int argc, char **argv) {
    if (argc < 2) {
        fprintf(stderr, "usage: %s ASSEMBLY [ARGUMENTS...]\n", argv[0]);
        return 2;
    }
    mono_config_parse(NULL);
    MonoDomain *root = mono_jit_init(argv[1]);
    for (size_t i = 0; i < sizeof natives / sizeof natives[0]; i++)
        mono_add_internal_call(natives[i].name, natives[i].function);
    MonoAssembly *assembly = mono_domain_assembly_open(root, argv[1]);
    if (!assembly) {
        fprintf(stderr, "%s: cannot open %s\n", argv[0], argv[1]);
        return 2;
    }
    int status = mono_jit_exec(root, assembly, argc - 1, argv + 1);
    /* Like the board, the process ends with Main; threads that a driver started end with it. */
    fflush(stdout);
    exit(status);
}
