/*
 * Parses and range-checks the text arguments that configure a serial port, turning strings into
 * integers, bytes, and the Parity and StopBits enum values. The numeric helpers return 0 for bad
 * input, and the enum helpers fall back to a default member, so callers can swap in their own
 * defaults.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace MarketScale
{
    public static class Funcoes
    {
        public static int GetInt(string s)
        {
            // Text that int.TryParse rejects, including empty text and numbers beyond int range,
            // yields 0, the same as a genuine "0".
            if (int.TryParse(s, out int valor))
            {
                return valor;
            }
            return 0;
        }

        public static bool IsValidPort(int porta)
        {
            return (porta >= 1 && porta <= 20);
        }

        public static bool IsValidBaudRate(int baudRate)
        {
            int[] valoresValidos = { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
            return baudRate >= 2400 && baudRate <= 115200 && valoresValidos.Contains(baudRate);
        }

        public static Parity GetParidadeFromStr(string paridade)
        {
            // Matching ignores case, so "e" and "E" both give Even; any other text gives None.
            return paridade.ToUpper() switch
            {
                "N" => Parity.None,
                "E" => Parity.Even,
                "O" => Parity.Odd,
                "M" => Parity.Mark,
                "S" => Parity.Space,
                _ => Parity.None,
            };
        }

        public static StopBits GetStopBitsFromStr(string stopBits)
        {
            // Only the exact texts "1", "1.5" and "2" match; anything else, such as "1,5", gives
            // One.
            return stopBits switch
            {
                "1" => StopBits.One,
                "1.5" => StopBits.OnePointFive,
                "2" => StopBits.Two,
                _ => StopBits.One,
            };
        }

        public static bool IsValidDataBits(int dataBits)
        {
            return (5 <= dataBits && dataBits <= 8);
        }

        public static byte GetByte(string s)
        {
            int temp = GetInt(s);
            // Values outside the byte range map to 0, just like unparseable text: "300" and "-1"
            // both give 0.
            if (temp < 0 || temp > 255)
            {
                return 0;
            }
            return (byte)temp;
        }
    }
}
