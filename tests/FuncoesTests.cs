/*
 * Pins down the static helpers in Funcoes that turn command-line text into serial-port settings.
 * Text that does not parse, or that falls outside the range, becomes zero. The port, speed and
 * data-bit checks accept only allowed values. Unknown parity or stop-bit text falls back to a
 * default. Each test calls the helpers directly and shares no state with the others.
 */
using System.IO.Ports;
using Xunit;

namespace MarketScale.Tests
{
    public class FuncoesTests
    {
        [Fact]
        public void TextoInvalidoOuForaDaFaixaViraZero()
        {
            Assert.Equal(12, Funcoes.GetInt("12"));
            Assert.Equal(0, Funcoes.GetInt("abc"));
            Assert.Equal(0, Funcoes.GetInt(null));
            Assert.Equal(87, Funcoes.GetByte("87"));
            // 256 is one past the byte range and -1 is below it, so both give 0 rather than
            // wrapping around.
            Assert.Equal(0, Funcoes.GetByte("256"));
            Assert.Equal(0, Funcoes.GetByte("-1"));
        }

        [Fact]
        public void PortaVelocidadeEDataBitsSoDentroDasRegras()
        {
            Assert.True(Funcoes.IsValidPort(1) && Funcoes.IsValidPort(20));
            // Ports 1 through 20 pass, and 0 and 21 sit just outside that range.
            Assert.False(Funcoes.IsValidPort(0) || Funcoes.IsValidPort(21));
            Assert.True(Funcoes.IsValidBaudRate(2400) && Funcoes.IsValidBaudRate(115200));
            // Inside the range but not on the list.
            Assert.False(Funcoes.IsValidBaudRate(10000));
            Assert.True(Funcoes.IsValidDataBits(5) && Funcoes.IsValidDataBits(8));
            Assert.False(Funcoes.IsValidDataBits(4) || Funcoes.IsValidDataBits(9));
        }

        [Fact]
        public void ParidadeEStopBitsCaemNoPadrao()
        {
            Assert.Equal(Parity.Even, Funcoes.GetParidadeFromStr("e"));
            Assert.Equal(Parity.Space, Funcoes.GetParidadeFromStr("S"));
            // Parity letters match in either case, as "e" gives Even, and an unrecognised letter
            // such as X gives None.
            Assert.Equal(Parity.None, Funcoes.GetParidadeFromStr("X"));
            Assert.Equal(StopBits.OnePointFive, Funcoes.GetStopBitsFromStr("1.5"));
            Assert.Equal(StopBits.Two, Funcoes.GetStopBitsFromStr("2"));
            // Only the dot form "1.5" maps to OnePointFive, and the comma form falls back to One.
            Assert.Equal(StopBits.One, Funcoes.GetStopBitsFromStr("1,5"));
        }
    }
}
