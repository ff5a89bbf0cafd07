/*
 * Converts text to numeric codes, one per character, and back, using one of two schemes. Each
 * scheme encodes a character by raising its code to a fixed power modulo a fixed number, and
 * decodes by raising the stored code to a second power modulo the same number. The string
 * overloads pick the scheme from the array type: ushort for Scheme2 and uint for Scheme1. The file
 * methods pick it from the Scheme argument, and because a file has no header it must be read back
 * with the scheme that wrote it.
 */
using System.IO;

namespace Pelmemex.BioMark.BiomarkC19I
{
    public class Cipher
    {

        public enum Scheme
        {
            TopazScheme, BiomarkScheme
        }
        public static void EncodeString(string input, ref ushort[] output)
        {
            // Replaces the caller's array with a new one of the input's length, holding one code
            // per character; an empty string gives an empty array.
            output = new ushort[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                output[i] = Scheme2.Encode(input[i]);
            }
        }
        public static void DecodeString(ushort[] input, ref string output)
        {
            // Decoded characters are appended to whatever output already holds, so pass null or an
            // empty string to get only the decoded text.
            for (int i = 0; i < input.Length; i++)
            {
                output += Scheme2.Decode(input[i]).ToString();
            }

        }

        public static void EncodeString(string input, ref uint[] output)
        {
            output = new uint[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                output[i] = Scheme1.Encode(input[i]);
            }
        }
        public static void DecodeString(uint[] input, ref string output)
        {
            for (int i = 0; i < input.Length; i++)
            {
                output += Scheme1.Decode(input[i]).ToString();
            }

        }

        /// <summary>
        /// Writes 2 bytes per character for BiomarkScheme and 4 for TopazScheme, in BinaryWriter's
        /// little-endian order, with no length prefix; FileMode.Create overwrites an existing file.
        /// </summary>
        public static void WriteEncodedFile(string input, string outputFilePath, Scheme scheme)
        {
            FileStream fs = new FileStream(outputFilePath, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(fs);
            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                if (scheme == Scheme.BiomarkScheme)
                {
                    ushort t = Scheme2.Encode(ch);
                    writer.Write(t);
                }
                else if (scheme == Scheme.TopazScheme)
                {
                    uint t = Scheme1.Encode(ch);
                    writer.Write(t);
                }
            }
            writer.Close();
            fs.Close();
        }

        public static string ReadEncodedFile(string filepath, Scheme scheme)
        {
            FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            string input = ReadEncodedFile(fs, scheme);
            fs.Close();
            return input;
        }

        public static string ReadEncodedFile(FileStream fs, Scheme scheme)
        {
            string input = "";
            // Disposing the BinaryReader also closes the given FileStream, so the caller cannot
            // use the stream afterwards.
            using (BinaryReader reader = new BinaryReader(fs))
            {
                string result = "";
                // Reads one code per pass until the end of the stream, so the file length must be
                // a multiple of the code width; a trailing partial code makes ReadUInt16 or
                // ReadUInt32 throw EndOfStreamException.
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    if (scheme == Scheme.BiomarkScheme)
                    {
                        ushort temp = reader.ReadUInt16();
                        char ch = Scheme2.Decode(temp);
                        result += ch.ToString();
                    }
                    else if (scheme == Scheme.TopazScheme)
                    {
                        uint temp = reader.ReadUInt32();
                        char ch = Scheme1.Decode(temp);
                        result += ch.ToString();
                    }
                    input += result;
                    result = "";
                }
            }
            return input;
        }

        public static class Scheme2
        {

            public static ushort Encode(char ch)
            {
                // Computes ch to the 347th power modulo 29143 by repeated multiplication, reducing
                // after every step so the product stays below 65535 × 29142 and fits a uint; e.g.
                // 0 encodes to 0 and 1 to 1. Decode uses the same loop with exponent 83.
                uint result = 1;
                for (int i = 0; i < 347; i++)
                {
                    result = ch * result;
                    result %= 29143;
                }
                result %= 29143;
                return (ushort)result;

            }

            public static char Decode(ushort ch)
            {
                uint result = 1;

                for (int i = 0; i < 83; i++)
                {
                    result = ch * result;
                    result %= 29143;
                }
                result %= 29143;
                return (char)result;
            }
        }

        public class Scheme1
        {

            public static uint Encode(char ch)
            {
                // A ulong is needed here because 65535 × 110548 exceeds the uint range; the result
                // is below 110549, so it fits a uint but not always a ushort.
                ulong result = 1;
                for (int i = 0; i < 497; i++)
                {
                    result = ch * result;
                    result %= 110549;
                }
                result %= 110549;
                return (uint)result;

            }

            public static char Decode(uint ch)
            {
                ulong result = 1;

                for (int i = 0; i < 221; i++)
                {
                    result = ch * result;
                    result %= 110549;
                }
                result %= 110549;
                return (char)result;
            }
        }
    }
}
