/*
 * Checks that DfuFirmwareService.ParseAlternateSetting turns a DfuSe interface string into one
 * entry per sector. Parse flattens each entry to text so that a whole layout can be compared as
 * strings.
 */
using System.Linq;
using FirmwareUpdater.FirmwareService;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class DfuSectorParsingTests
    {
        /// <summary>
        /// Each entry becomes "alternate type address size", with the address as eight hex digits,
        /// the size in bytes, and " erasable" appended when Erasable is set.
        /// </summary>
        private static string[] Parse(byte alternateSetting, string description)
        {
            return DfuFirmwareService.ParseAlternateSetting(alternateSetting, description)
                .Select(x => x.AlternateSetting + " " + x.Type + " " + x.StartAddress.ToString("X8") + " " + x.SectorSize + (x.Erasable ? " erasable" : ""))
                .ToArray();
        }

        [Fact]
        public void ParseAlternateSetting_ReadsStm32FlashOptionBytesAndOtpLayouts()
        {
            // 04*016K gives four 16384-byte sectors, at 0x08000000 up to 0x0800C000. 01*064K then
            // starts at 0x08010000. The seven 128 KB sectors start at 0x08020000, so the last is
            // at 0x08020000 + 6*0x20000 = 0x080E0000, making 12 entries in all.
            string[] flash = Parse(0, "@Internal Flash  /0x08000000/04*016Kg,01*064Kg,07*128Kg");
            Assert.Equal(12, flash.Length);
            Assert.Equal("0 InternalFlash 08000000 16384 erasable", flash[0]);
            Assert.Equal("0 InternalFlash 0800C000 16384 erasable", flash[3]);
            Assert.Equal("0 InternalFlash 08010000 65536 erasable", flash[4]);
            Assert.Equal("0 InternalFlash 080E0000 131072 erasable", flash[11]);

            // The test expects sectors marked e to come back not erasable. The OTP layout shows
            // the 16-byte sector following the 512-byte one at 0x1FFF7800 + 0x200 = 0x1FFF7A00.
            Assert.Equal(new[] { "1 OptionBytes 1FFFC000 16" }, Parse(1, "@Option Bytes  /0x1FFFC000/01*016 e"));
            Assert.Equal(new[] { "2 OTP 1FFF7800 512", "2 OTP 1FFF7A00 16" }, Parse(2, "@OTP Memory /0x1FFF7800/01*512 e,01*016 e"));
        }
    }
}
