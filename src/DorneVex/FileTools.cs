/*
 * Detects a file's text encoding from at most its first 1024 bytes and maps the result to a .NET
 * Encoding. It also reads a whole file as one string or as a list of lines, and appends a UTF-8
 * line to a file. DetermineFileEncoding's result is meant to be passed to GetEncoding. The reading
 * and appending helpers do not throw on failure: they return an empty string, null or false
 * instead.
 */
using System.Collections;
using System.IO;
using System.Text;

namespace DorneVex
{
#region temporary

    public static class FileTools
    {
        #region Enums

        /// <summary>
        ///  Determines a file's unicode byte order mark
        /// </summary>
        public enum EncodingType
        {
            noEncodingDetermined,
            ASCII,
            Unicode,
            UnicodeNoBOM,
            /// <summary>
            /// The explicit value leaves 4 unused, so UTF8 is 5 and the members after it are 6 to
            /// 9; stored or cast numbers depend on this.
            /// </summary>
            UTF8 = 5,
            UTF16BigEndian,
            UTF16LittleEndian,
            UTF32BigEndian,
            UTF32LittleEndian,
        }

        #endregion Enums

        #region encoding

        /// <summary>
        /// Tries byte order marks first, then the share of zero bytes, then the share of printable
        /// ASCII bytes; the first rule that matches wins, and noEncodingDetermined covers a null,
        /// empty or missing path and the case where no rule matches.
        /// </summary>
        public static EncodingType DetermineFileEncoding(string Filename)
        {
            EncodingType retval = EncodingType.noEncodingDetermined;

            if (string.IsNullOrEmpty(Filename))
                return retval;

            if (!File.Exists(Filename))
                return retval;

            int LengthOfTest = 1024; // only look at the first 1k to check for encoding
            FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileInfo fi = new FileInfo(Filename);
            // The buffer is the smaller of the file length and 1024 bytes; an empty file gives a
            // zero-length buffer, which skips every BOM test and then meets the 40% NUL test as 0
            // >= 0, so it reports UnicodeNoBOM.
            byte[] buf = new byte[fi.Length > LengthOfTest ? LengthOfTest : fi.Length];
            fs.Read(buf, 0, buf.Length);
            fs.Close();

            #region ASCII vs. Unicode

            // The UTF-32 tests must come before the UTF-16 ones, because the UTF-32 little-endian
            // mark FF FE 00 00 begins with the UTF-16 little-endian mark FF FE.
            if (buf.Length >= 4 && buf[0] == 0x00 && buf[1] == 0x00 && buf[2] == 0xfe && buf[3] == 0xff) return EncodingType.UTF32BigEndian;
            if (buf.Length >= 4 && buf[0] == 0xff && buf[1] == 0xfe && buf[2] == 0x00 && buf[3] == 0x00) return EncodingType.UTF32LittleEndian;
            if (buf.Length >= 3 && buf[0] == 0xef && buf[1] == 0xbb && buf[2] == 0xbf) return EncodingType.UTF8;
            if (buf.Length >= 2 && buf[0] == 0xfe && buf[1] == 0xff) return EncodingType.UTF16BigEndian;
            if (buf.Length >= 2 && buf[0] == 0xff && buf[1] == 0xfe) return EncodingType.UTF16LittleEndian;

            int ASCIINULLCount = 0;
            for (int i = 0; i < buf.Length; i++) if (buf[i] == 0) ++ASCIINULLCount;
            // A sample that is at least 40% zero bytes counts as UTF-16 without a BOM; 100 bytes
            // with 40 NULs qualify.
            if (ASCIINULLCount >= buf.Length * .4) return EncodingType.UnicodeNoBOM;

            // Does file only contain printable ASCII characters?
            int ASCIICount = 0;
            for (int i = 0; i < buf.Length; i++)
            {
                // Tab, CR and LF fall outside 0x20 to 0x7F and are not counted; 1000 bytes holding
                // 60 line-break bytes still give 940 >= 900, so the result is ASCII.
                if (buf[i] >= 0x20 && buf[i] <= 0x7f)
                    ++ASCIICount;
            }
            if (ASCIICount >= buf.Length * .9) return EncodingType.ASCII;

            #endregion ASCII vs. Unicode

            return retval;
        }

        /// <summary>
        /// UnicodeNoBOM and Unicode both read as little-endian UTF-16. UTF32BigEndian gets a
        /// big-endian UTF32Encoding that writes a BOM. noEncodingDetermined and any unlisted value
        /// fall back to Encoding.Default.
        /// </summary>
        public static Encoding GetEncoding(EncodingType DeterminedEncoding)
        {
            Encoding str;

            switch (DeterminedEncoding)
            {
                case EncodingType.ASCII:
                    str = Encoding.ASCII;
                    break;

                case EncodingType.Unicode:
                case EncodingType.UnicodeNoBOM:
                case EncodingType.UTF16LittleEndian:
                    str = Encoding.Unicode;
                    break;

                case EncodingType.UTF32BigEndian:
                    str = new UTF32Encoding(true, true);
                    break;

                case EncodingType.UTF8:
                    str = Encoding.UTF8;
                    break;

                case EncodingType.UTF16BigEndian:
                    str = Encoding.BigEndianUnicode;
                    break;

                case EncodingType.UTF32LittleEndian:
                    str = Encoding.UTF32;
                    break;

                case EncodingType.noEncodingDetermined:
                default:
                    str = Encoding.Default;
                    break;
            }
            return str;
        }

        #endregion encoding

        #region converters

        /// <summary>
        /// Both a missing file and a read error give the same empty string as an empty file does.
        /// The reader uses StreamReader's default handling, not DetermineFileEncoding.
        /// </summary>
        public static string FileToString(string filename)
        {
            string retstr = "";
            if (File.Exists(filename))
            {
                try
                {
                    StreamReader r = new StreamReader(filename);
                    retstr = r.ReadToEnd();
                    r.Close();
                }
                catch
                {
                    retstr = "";
                }
            }
            return retstr;
        }

        /// <summary>
        /// The list is created only when the first line is read, so an empty file returns null,
        /// just as a missing file or a read error does.
        /// </summary>
        public static ArrayList FileToArrayList(string filename)
        {
            ArrayList array = null;
            if (File.Exists(filename))
            {
                try
                {
                    StreamReader reader = new StreamReader(filename);
                    while (!reader.EndOfStream)
                    {
                        if (array == null)
                            array = new ArrayList();
                        array.Add(reader.ReadLine());
                    }
                    reader.Close();
                }
                catch
                {
                    array = null;
                }
            }
            return array;
        }

        #endregion converters


        /// <summary>
        /// FileMode.Append creates the file if it is absent. Content is written followed by a line
        /// break, and any exception makes the method return false.
        /// </summary>
        public static bool AppendStringToFile(string FileName, string Content)
        {
            try
                {
                FileStream FileObject = new FileStream(FileName, FileMode.Append, FileAccess.Write);

                StreamWriter StreamObject = new StreamWriter
                    (FileObject, Encoding.UTF8);

                StreamObject.WriteLine(Content);
                StreamObject.Flush();
                StreamObject.Close();

                FileObject.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

    }

#endregion temporary
}
