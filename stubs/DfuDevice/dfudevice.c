/*
 * Stands in for Windows' setupapi.dll, kernel32.dll (CreateFile, CloseHandle) and winusb.dll, and for the
 * one USB device behind them: an STM32 in its DfuSe bootloader (VID 0x0483, PID 0xDF11), reached through
 * WinUSB. It plays the DFU 1.1 state machine with ST's DfuSe commands (set address pointer, erase page) on
 * an internal flash laid out as an STM32F4's and one OTP sector. Flash acts as flash: erasing sets a sector
 * to 0xFF and writing can only clear bits. Mono loads it for the three DLL names from LD_LIBRARY_PATH, with
 * libkernel32.so and libsetupapi.so as symbolic links to libwinusb.so so that the three share one device.
 * StandIn_SetMemory and StandIn_GetMemory are for the tests alone.
 *
 * gcc -shared -fPIC -o stubs/DfuDevice/libwinusb.so stubs/DfuDevice/dfudevice.c
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { int cbSize; GUID InterfaceClassGuid; int Flags; void *Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int cbSize; GUID ClassGuid; int DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; uint16_t DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA_W;
typedef struct __attribute__((packed)) { uint8_t RequestType, Request; uint16_t Value, Index, Length; } WINUSB_SETUP_PACKET;

/* Windows error codes, given as errno: Mono hands errno on as the last Win32 error */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_GEN_FAILURE 31 /* what WinUSB gives for a stalled control transfer */
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784

#define SPDRP_LOCATION_INFORMATION 0x0D
#define REG_SZ 1

/* DFU requests, states and status codes (DFU 1.1) */
enum { DFU_DNLOAD = 1, DFU_UPLOAD = 2, DFU_GETSTATUS = 3, DFU_CLRSTATUS = 4, DFU_ABORT = 6 };
enum { dfuIDLE = 2, dfuDNLOAD_SYNC = 3, dfuDNBUSY = 4, dfuDNLOAD_IDLE = 5, dfuMANIFEST_SYNC = 6, dfuMANIFEST = 7,
       dfuUPLOAD_IDLE = 9, dfuERROR = 10 };
enum { OK = 0x00, errTARGET = 0x01, errADDRESS = 0x08, errSTALLEDPKT = 0x0F };

/* DfuSe commands, in DNLOAD block 0 */
#define DFUSE_SET_ADDRESS_POINTER 0x21
#define DFUSE_ERASE_PAGE 0x41

#define TRANSFER_SIZE 1024
#define POLL_TIMEOUT_MS 5

static const GUID s_WinUsbGuid = { 0xdee824ef, 0x729b, 0x4a0e, { 0x9c, 0x14, 0xb7, 0x11, 0x7d, 0x33, 0xa8, 0x17 } };
static const char s_DevicePath[] = "\\\\?\\usb#vid_0483&pid_df11#00000000001a#{dee824ef-729b-4a0e-9c14-b7117d33a817}";
static const char s_Location[] = "Port_#0001.Hub_#0001";

/* Memory layouts, the interface strings of the alternate settings */
static const char *s_Layouts[] =
{
    "@Internal Flash  /0x08000000/04*016Kg,01*064Kg,07*128Kg",
    "@OTP Memory /0x1FFF7800/01*512 e",
};
#define ALTERNATE_SETTINGS 2
#define FIRST_INTERFACE_STRING 4

/* The sectors of the layouts above */
static const struct { uint8_t AlternateSetting; uint32_t Start, Size; int Erasable; } s_Sectors[] =
{
    { 0, 0x08000000, 0x4000, 1 }, { 0, 0x08004000, 0x4000, 1 }, { 0, 0x08008000, 0x4000, 1 }, { 0, 0x0800C000, 0x4000, 1 },
    { 0, 0x08010000, 0x10000, 1 }, { 0, 0x08020000, 0x20000, 1 }, { 0, 0x08040000, 0x20000, 1 }, { 0, 0x08060000, 0x20000, 1 },
    { 0, 0x08080000, 0x20000, 1 }, { 0, 0x080A0000, 0x20000, 1 }, { 0, 0x080C0000, 0x20000, 1 }, { 0, 0x080E0000, 0x20000, 1 },
    { 1, 0x1FFF7800, 0x200, 0 },
};
#define SECTORS (sizeof(s_Sectors) / sizeof(s_Sectors[0]))

#define FLASH_START 0x08000000u
#define FLASH_SIZE 0x100000u
#define OTP_START 0x1FFF7800u
#define OTP_SIZE 0x200u

/* The device's memory: flash holds an earlier program (zeros) until it is erased, OTP is blank */
static uint8_t s_Flash[FLASH_SIZE];
static uint8_t s_Otp[OTP_SIZE] = { [0 ... OTP_SIZE - 1] = 0xFF };

/* Handles: the device info set, the opened device file and its WinUSB interface */
static int s_DeviceInfoSet, s_DeviceFile, s_Interface;

/* DFU state, status and the DNLOAD that waits for GETSTATUS */
static uint8_t s_AlternateSetting, s_State = dfuIDLE, s_Status = OK, s_PendingStatus = OK;
static uint32_t s_AddressPointer = FLASH_START;
static uint16_t s_PendingBlock;
static uint8_t s_PendingData[TRANSFER_SIZE];
static int s_PendingLength;

static BOOL Fail(int error)
{
    errno = error;
    return 0;
}

/* Writes an ASCII string as NUL-terminated UTF-16LE; returns the byte count with the NUL */
static int ToUtf16(const char *text, uint8_t *buffer)
{
    int i = 0;
    do
    {
        buffer[2 * i] = (uint8_t)text[i];
        buffer[2 * i + 1] = 0;
    } while (text[i++]);
    return 2 * i;
}

/* The memory of [address, address + length), when it lies in one memory of any alternate setting, else NULL */
static uint8_t *Memory(uint32_t address, uint32_t length)
{
    if (address >= FLASH_START && length <= FLASH_SIZE && address - FLASH_START <= FLASH_SIZE - length)
        return s_Flash + (address - FLASH_START);
    if (address >= OTP_START && length <= OTP_SIZE && address - OTP_START <= OTP_SIZE - length)
        return s_Otp + (address - OTP_START);
    return NULL;
}

/* The sector of the selected alternate setting that holds address, or -1 */
static int SectorAt(uint32_t address)
{
    for (int i = 0; i < (int)SECTORS; i++)
        if (s_Sectors[i].AlternateSetting == s_AlternateSetting && address - s_Sectors[i].Start < s_Sectors[i].Size)
            return i;
    return -1;
}

/* Carries out the pending DNLOAD; returns its DFU status */
static uint8_t Execute(void)
{
    if (s_PendingBlock == 0)
    {
        uint32_t address = s_PendingData[1] | s_PendingData[2] << 8 | s_PendingData[3] << 16 | (uint32_t)s_PendingData[4] << 24;
        int sector = SectorAt(address);
        if (sector < 0)
            return errTARGET;
        if (s_PendingData[0] == DFUSE_SET_ADDRESS_POINTER)
        {
            s_AddressPointer = address;
            return OK;
        }
        if (!s_Sectors[sector].Erasable)
            return errTARGET;
        memset(Memory(s_Sectors[sector].Start, s_Sectors[sector].Size), 0xFF, s_Sectors[sector].Size);
        return OK;
    }

    uint32_t address = s_AddressPointer + (uint32_t)(s_PendingBlock - 2) * TRANSFER_SIZE;
    uint8_t *memory = Memory(address, s_PendingLength);
    if (SectorAt(address) < 0 || memory == NULL)
        return errADDRESS;
    for (int i = 0; i < s_PendingLength; i++)
        memory[i] &= s_PendingData[i];
    return OK;
}

/* A request that the state does not allow: the device stalls it and goes to dfuERROR */
static BOOL Stall(void)
{
    s_State = dfuERROR;
    s_Status = errSTALLEDPKT;
    return Fail(ERROR_GEN_FAILURE);
}

static BOOL DfuRequest(WINUSB_SETUP_PACKET setup, uint8_t *buffer, int length, int *transferred)
{
    *transferred = 0;
    switch (setup.Request)
    {
    case DFU_DNLOAD:
        if ((s_State != dfuIDLE && s_State != dfuDNLOAD_IDLE) || length > TRANSFER_SIZE || setup.Value == 1)
            return Stall();
        if (length == 0)
        {
            // A zero-length DNLOAD ends the download and starts the manifestation: the device leaves DFU
            if (s_State != dfuDNLOAD_IDLE)
                return Stall();
            s_State = dfuMANIFEST_SYNC;
            return 1;
        }
        if (setup.Value == 0 && (length != 5 || (buffer[0] != DFUSE_SET_ADDRESS_POINTER && buffer[0] != DFUSE_ERASE_PAGE)))
            return Stall();
        memcpy(s_PendingData, buffer, length);
        s_PendingLength = length;
        s_PendingBlock = setup.Value;
        s_State = dfuDNLOAD_SYNC;
        *transferred = length;
        return 1;

    case DFU_UPLOAD:
    {
        uint32_t address = s_AddressPointer + (uint32_t)(setup.Value - 2) * TRANSFER_SIZE;
        uint8_t *memory = Memory(address, length);
        if ((s_State != dfuIDLE && s_State != dfuUPLOAD_IDLE) || setup.Value < 2 || length > TRANSFER_SIZE
            || SectorAt(address) < 0 || memory == NULL)
            return Stall();
        memcpy(buffer, memory, length);
        s_State = dfuUPLOAD_IDLE;
        *transferred = length;
        return 1;
    }

    case DFU_GETSTATUS:
    {
        uint8_t pollTimeout = 0;
        if (length < 6)
            return Stall();
        if (s_State == dfuDNLOAD_SYNC)
        {
            s_PendingStatus = Execute();
            s_State = dfuDNBUSY;
            pollTimeout = POLL_TIMEOUT_MS;
        }
        else if (s_State == dfuDNBUSY)
        {
            s_Status = s_PendingStatus;
            s_State = s_Status == OK ? dfuDNLOAD_IDLE : dfuERROR;
        }
        uint8_t status[6] = { s_Status, pollTimeout, 0, 0, s_State, 0 };
        if (s_State == dfuMANIFEST_SYNC)
        {
            // Manifestation: the device starts the program and, with BOOT0 still held, comes back in its bootloader
            status[4] = dfuMANIFEST;
            s_State = dfuIDLE;
            s_AddressPointer = FLASH_START;
        }
        memcpy(buffer, status, 6);
        *transferred = 6;
        return 1;
    }

    case DFU_CLRSTATUS:
        if (s_State != dfuERROR)
            return Stall();
        s_State = dfuIDLE;
        s_Status = OK;
        return 1;

    case DFU_ABORT:
        if (s_State == dfuERROR)
            return Stall();
        s_State = dfuIDLE;
        return 1;
    }
    return Stall();
}

/* ---- setupapi.dll ---- */

void *SetupDiGetClassDevsW(const GUID *classGuid, void *enumerator, void *hwndParent, uint32_t flags)
{
    return &s_DeviceInfoSet;
}

BOOL SetupDiEnumDeviceInterfaces(void *deviceInfoSet, void *deviceInfoData, const GUID *interfaceClassGuid, int memberIndex,
                                 SP_DEVICE_INTERFACE_DATA *deviceInterfaceData)
{
    if (deviceInfoSet != &s_DeviceInfoSet)
        return Fail(ERROR_INVALID_HANDLE);
    if (deviceInterfaceData->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA))
        return Fail(ERROR_INVALID_USER_BUFFER);
    if (memberIndex != 0 || memcmp(interfaceClassGuid, &s_WinUsbGuid, sizeof(GUID)) != 0)
        return Fail(ERROR_NO_MORE_ITEMS);
    deviceInterfaceData->InterfaceClassGuid = s_WinUsbGuid;
    deviceInterfaceData->Flags = 1; // SPINT_ACTIVE
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *deviceInfoSet, SP_DEVICE_INTERFACE_DATA *deviceInterfaceData,
                                      SP_DEVICE_INTERFACE_DETAIL_DATA_W *detailData, int detailDataSize, int *requiredSize,
                                      SP_DEVINFO_DATA *deviceInfoData)
{
    int size = (int)(sizeof(uint32_t) + 2 * sizeof(s_DevicePath));
    if (deviceInfoSet != &s_DeviceInfoSet)
        return Fail(ERROR_INVALID_HANDLE);
    if (requiredSize)
        *requiredSize = size;
    if (detailData == NULL || detailDataSize < size)
        return Fail(ERROR_INSUFFICIENT_BUFFER);
    if (detailData->cbSize != sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA_W))
        return Fail(ERROR_INVALID_USER_BUFFER);
    ToUtf16(s_DevicePath, (uint8_t *)detailData->DevicePath);
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyW(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData, int property,
                                       int *propertyRegDataType, uint8_t *propertyBuffer, int propertyBufferSize, int *requiredSize)
{
    int size = (int)(2 * sizeof(s_Location));
    if (deviceInfoSet != &s_DeviceInfoSet)
        return Fail(ERROR_INVALID_HANDLE);
    if (property != SPDRP_LOCATION_INFORMATION)
        return Fail(ERROR_INVALID_DATA);
    if (requiredSize)
        *requiredSize = size;
    if (propertyBufferSize < size)
        return Fail(ERROR_INSUFFICIENT_BUFFER);
    *propertyRegDataType = REG_SZ;
    ToUtf16(s_Location, propertyBuffer);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    return deviceInfoSet == &s_DeviceInfoSet ? 1 : Fail(ERROR_INVALID_HANDLE);
}

/* ---- kernel32.dll ---- */

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    // Windows paths are not case-sensitive
    for (int i = 0; i < (int)sizeof(s_DevicePath); i++)
    {
        uint16_t c = fileName[i];
        if ((c >= 'A' && c <= 'Z' ? c + 32 : c) != (uint8_t)s_DevicePath[i])
        {
            errno = ERROR_FILE_NOT_FOUND;
            return (void *)-1; // INVALID_HANDLE_VALUE
        }
    }
    return &s_DeviceFile;
}

BOOL CloseHandle(void *handle)
{
    return handle == &s_DeviceFile ? 1 : Fail(ERROR_INVALID_HANDLE);
}

/* ---- winusb.dll ---- */

BOOL WinUsb_Initialize(void *deviceHandle, void **interfaceHandle)
{
    if (deviceHandle != &s_DeviceFile)
        return Fail(ERROR_INVALID_HANDLE);
    *interfaceHandle = &s_Interface;
    return 1;
}

BOOL WinUsb_Free(void *interfaceHandle)
{
    return interfaceHandle == &s_Interface ? 1 : Fail(ERROR_INVALID_HANDLE);
}

/* Interface descriptor of an alternate setting of the DFU interface (class 0xFE, subclass 1, DFU mode protocol 2) */
static void InterfaceDescriptor(uint8_t alternateSetting, uint8_t *descriptor)
{
    uint8_t bytes[9] = { 9, 0x04, 0, alternateSetting, 0, 0xFE, 0x01, 0x02, FIRST_INTERFACE_STRING + alternateSetting };
    memcpy(descriptor, bytes, 9);
}

BOOL WinUsb_QueryInterfaceSettings(void *interfaceHandle, uint8_t alternateInterfaceNumber, uint8_t *descriptor)
{
    if (interfaceHandle != &s_Interface)
        return Fail(ERROR_INVALID_HANDLE);
    if (alternateInterfaceNumber >= ALTERNATE_SETTINGS)
        return Fail(ERROR_NO_MORE_ITEMS);
    InterfaceDescriptor(alternateInterfaceNumber, descriptor);
    return 1;
}

BOOL WinUsb_SetCurrentAlternateSetting(void *interfaceHandle, uint8_t settingNumber)
{
    if (interfaceHandle != &s_Interface)
        return Fail(ERROR_INVALID_HANDLE);
    if (settingNumber >= ALTERNATE_SETTINGS)
        return Fail(ERROR_GEN_FAILURE);
    s_AlternateSetting = settingNumber;
    return 1;
}

BOOL WinUsb_GetDescriptor(void *interfaceHandle, uint8_t descriptorType, uint8_t index, uint16_t languageId,
                          uint8_t *buffer, int bufferLength, int *lengthTransferred)
{
    uint8_t descriptor[255];
    int length;
    if (interfaceHandle != &s_Interface)
        return Fail(ERROR_INVALID_HANDLE);

    if (descriptorType == 0x02 && index == 0)
    {
        // Configuration, the DFU interface's alternate settings, the DFU functional descriptor
        length = 9 + 9 * ALTERNATE_SETTINGS + 9;
        uint8_t configuration[9] = { 9, 0x02, (uint8_t)length, 0, 1, 1, 0, 0xC0, 50 };
        memcpy(descriptor, configuration, 9);
        for (uint8_t i = 0; i < ALTERNATE_SETTINGS; i++)
            InterfaceDescriptor(i, descriptor + 9 + 9 * i);
        // bmAttributes: can download, can upload, will detach; wDetachTimeOut 255; wTransferSize; bcdDFUVersion 1.1a
        uint8_t functional[9] = { 9, 0x21, 0x0B, 255, 0, TRANSFER_SIZE & 0xFF, TRANSFER_SIZE >> 8, 0x1A, 0x01 };
        memcpy(descriptor + 9 + 9 * ALTERNATE_SETTINGS, functional, 9);
    }
    else if (descriptorType == 0x03 && index == 0)
    {
        uint8_t languages[4] = { 4, 0x03, 0x09, 0x04 }; // en-US
        length = 4;
        memcpy(descriptor, languages, 4);
    }
    else if (descriptorType == 0x03 && index >= FIRST_INTERFACE_STRING && index < FIRST_INTERFACE_STRING + ALTERNATE_SETTINGS)
    {
        // bLength, bDescriptorType, the characters without the NUL
        length = ToUtf16(s_Layouts[index - FIRST_INTERFACE_STRING], descriptor + 2);
        descriptor[0] = (uint8_t)length;
        descriptor[1] = 0x03;
    }
    else
    {
        return Fail(ERROR_GEN_FAILURE);
    }

    *lengthTransferred = length < bufferLength ? length : bufferLength;
    memcpy(buffer, descriptor, *lengthTransferred);
    return 1;
}

BOOL WinUsb_ControlTransfer(void *interfaceHandle, WINUSB_SETUP_PACKET setupPacket, uint8_t *buffer, int bufferLength,
                            int *lengthTransferred, void *overlapped)
{
    if (interfaceHandle != &s_Interface)
        return Fail(ERROR_INVALID_HANDLE);
    // Class requests to interface 0, device to host for UPLOAD and GETSTATUS
    int toHost = setupPacket.Request == DFU_UPLOAD || setupPacket.Request == DFU_GETSTATUS;
    if (setupPacket.RequestType != (toHost ? 0xA1 : 0x21) || setupPacket.Index != 0 || setupPacket.Length != bufferLength)
        return Stall();
    return DfuRequest(setupPacket, buffer, bufferLength, lengthTransferred);
}

/* ---- For the tests ---- */

/* Puts bytes into the device's memory as they are, as a programmer would (the identity into the OTP) */
BOOL StandIn_SetMemory(uint32_t address, const uint8_t *data, int length)
{
    uint8_t *memory = Memory(address, length);
    if (memory == NULL)
        return 0;
    memcpy(memory, data, length);
    return 1;
}

/* Reads back what the device's memory holds */
BOOL StandIn_GetMemory(uint32_t address, uint8_t *data, int length)
{
    uint8_t *memory = Memory(address, length);
    if (memory == NULL)
        return 0;
    memcpy(data, memory, length);
    return 1;
}
