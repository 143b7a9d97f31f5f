/*
 * Supplies the program's fixed text from one byte table held in the type itself. The static
 * constructor first rewrites the stored table in place into UTF-8 bytes, and every accessor then
 * maps a fixed cache slot to a fixed byte slice. An accessor's first call decodes its slice with
 * DecodeString and stores the string in StringCache; later calls return the stored string. The
 * slices are laid end to end, so each offset equals the previous offset plus its length, and
 * together they span the table from 0 to 604.
 */
namespace StringTable
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Has no instance fields; all state is static and is set up by the static constructor.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class LocalStrings
    {
        /// <summary>
        /// Holds the transformed table once the static constructor finishes; the code here changes
        /// it only in that constructor and reads it only through DecodeString.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// One slot per accessor, indexed 0 to 36; a null slot means that string has not been
        /// decoded yet, and a non-null one is returned as is on every later call.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// Turns bytes offset through offset plus length minus one into a string and caches it at
        /// index, returning that same string so an accessor can use it directly on the right of its
        /// ?? expression. Arguments past the end of the table make GetString throw before the slot
        /// is written, so the slot stays null and the next call tries again.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // GetString substitutes a replacement character for byte sequences that are not valid
            // UTF-8 instead of throwing, so only out-of-range arguments can fail here.
            string value = Encoding.UTF8.GetString(EncodedBytes, offset, length);
            // Concurrent first calls may each decode the slice; they store equal strings, so
            // whichever write lands last makes no difference to callers.
            StringCache[index] = value;
            return value;
        }

        public static string TimestampFormat()
        {
            // The pattern for every accessor: the cached slot wins, otherwise slot 0 is filled
            // from bytes 0 to 9. Index, offset and length are fixed literals, so adding or
            // resizing a string means shifting every later offset and growing StringCache to
            // match.
            return StringCache[0] ?? DecodeString(0, 0, 10);
        }

        public static string InfoLogPrefix()
        {
            return StringCache[1] ?? DecodeString(1, 10, 10);
        }

        public static string LogFileSuffix()
        {
            // Starts at 20 because the slice before it covers 10 bytes from offset 10 (10 + 10 =
            // 20); this one takes bytes 20 to 23, and the next starts at 24.
            return StringCache[2] ?? DecodeString(2, 20, 4);
        }

        public static string ErrorLogPrefix()
        {
            return StringCache[3] ?? DecodeString(3, 24, 11);
        }

        public static string DebugLogPrefix()
        {
            return StringCache[4] ?? DecodeString(4, 35, 11);
        }

        public static string DateStampFormat()
        {
            return StringCache[5] ?? DecodeString(5, 46, 23);
        }

        public static string LogDirectory()
        {
            return StringCache[6] ?? DecodeString(6, 69, 8);
        }

        public static string LogPathPrefix()
        {
            return StringCache[7] ?? DecodeString(7, 77, 9);
        }

        public static string OpenLogFileError()
        {
            // Length counts bytes, not characters: if the slice holds multi-byte UTF-8 sequences,
            // the resulting string is shorter than 48 chars.
            return StringCache[8] ?? DecodeString(8, 86, 48);
        }

        public static string FieldSeparator()
        {
            // A one-byte slice at 134; it always decodes to exactly one character, since one byte
            // is either a complete ASCII character or an invalid sequence that becomes one
            // replacement character.
            return StringCache[9] ?? DecodeString(9, 134, 1);
        }

        public static string StackFrameFilter()
        {
            return StringCache[10] ?? DecodeString(10, 135, 6);
        }

        public static string StackFrameExclusion()
        {
            return StringCache[11] ?? DecodeString(11, 141, 10);
        }

        public static string ReportHeader()
        {
            return StringCache[12] ?? DecodeString(12, 151, 27);
        }

        public static string StackTraceTitle()
        {
            return StringCache[13] ?? DecodeString(13, 178, 18);
        }

        public static string Separator()
        {
            // Like FieldSeparator, a one-byte slice, here at 196, directly after the 18 bytes that
            // start at 178.
            return StringCache[14] ?? DecodeString(14, 196, 1);
        }

        public static string SectionHeader()
        {
            return StringCache[15] ?? DecodeString(15, 197, 18);
        }

        public static string WriteFailedMessage()
        {
            return StringCache[16] ?? DecodeString(16, 215, 42);
        }

        public static string ExceptionHeader()
        {
            return StringCache[17] ?? DecodeString(17, 257, 23);
        }

        public static string EntryTerminator()
        {
            // A two-byte slice at 280 and 281; it gives one character if the pair forms a single
            // multi-byte sequence and two otherwise.
            return StringCache[18] ?? DecodeString(18, 280, 2);
        }

        public static string BannerText()
        {
            return StringCache[19] ?? DecodeString(19, 282, 21);
        }

        public static string UpdateStartedMessage()
        {
            return StringCache[20] ?? DecodeString(20, 303, 14);
        }

        public static string UpdatePackagePath()
        {
            return StringCache[21] ?? DecodeString(21, 317, 17);
        }

        public static string UpdateCompletedMessage()
        {
            return StringCache[22] ?? DecodeString(22, 334, 22);
        }

        public static string UpdateFailedMessage()
        {
            return StringCache[23] ?? DecodeString(23, 356, 19);
        }

        public static string RestartExecutablePath()
        {
            // Covers 375 to 384; the next accessor, ResourceBaseName, starts at 385 = 375 + 10.
            return StringCache[24] ?? DecodeString(24, 375, 10);
        }

        public static string ResourceBaseName()
        {
            // Read by LocalizedText.Resources as the ResourceManager base name, so reading that
            // property is one way this type's static constructor gets triggered.
            return StringCache[25] ?? DecodeString(25, 385, 3);
        }

        public static string VersionLabel()
        {
            return StringCache[26] ?? DecodeString(26, 388, 33);
        }

        public static string SystemInfoHeader()
        {
            // A zero-length slice: GetString returns an empty string, which is non-null, so it is
            // cached on the first call and no later call decodes again.
            return StringCache[27] ?? DecodeString(27, 421, 0);
        }

        public static string MachineNameLabel()
        {
            // Same offset as the slot before it, 421, because that slot consumed no bytes; this
            // slice covers 421 to 433.
            return StringCache[28] ?? DecodeString(28, 421, 13);
        }

        public static string UserNameLabel()
        {
            return StringCache[29] ?? DecodeString(29, 434, 10);
        }

        public static string OsVersionLabel()
        {
            return StringCache[30] ?? DecodeString(30, 444, 11);
        }

        public static string ClrVersionLabel()
        {
            return StringCache[31] ?? DecodeString(31, 455, 14);
        }

        public static string Is64BitOsLabel()
        {
            return StringCache[32] ?? DecodeString(32, 469, 24);
        }

        public static string ProcessorCountLabel()
        {
            return StringCache[33] ?? DecodeString(33, 493, 16);
        }

        public static string Is64BitProcessLabel()
        {
            return StringCache[34] ?? DecodeString(34, 509, 16);
        }

        public static string PageSizeLabel()
        {
            return StringCache[35] ?? DecodeString(35, 525, 33);
        }

        public static string WorkingSetLabel()
        {
            // The last slice, 558 plus 46, ends at 604, the table's full length; a new string
            // would start there, and any offset or length reaching past the table makes
            // DecodeString throw.
            return StringCache[36] ?? DecodeString(36, 558, 46);
        }

        /// <summary>
        /// Runs once, before the first access to any static member of the type, so every accessor
        /// sees the finished table and an allocated cache. If it threw, the type could not be used:
        /// later accesses raise TypeInitializationException.
        /// </summary>
        static LocalStrings()
        {
            // 37 slots, one per accessor index 0 to 36; an index of 37 or more would throw
            // IndexOutOfRangeException on the cache read before any decoding.
            StringCache = new string[37];
            // The stored bytes are not text yet; the loop below rewrites each one before any
            // accessor can read it.
            EncodedBytes = new byte[]
            {
                206,
                207,
                247,
                228,
                227,
                240,
                213,
                212,
                219,
                218,
                225,
                243,
                227,
                234,
                251,
                236,
                212,
                221,
                215,
                230,
                144,
                211,
                211,
                218,
                243,
                225,
                245,
                252,
                233,
                242,
                198,
                199,
                229,
                249,
                215,
                200,
                220,
                202,
                193,
                210,
                214,
                241,
                225,
                226,
                227,
                216,
                224,
                225,
                197,
                214,
                213,
                198,
                231,
                230,
                229,
                228,
                178,
                179,
                216,
                217,
                172,
                250,
                249,
                175,
                153,
                152,
                200,
                157,
                154,
                174,
                190,
                168,
                175,
                188,
                172,
                174,
                161,
                166,
                182,
                160,
                183,
                164,
                180,
                182,
                185,
                208,
                185,
                143,
                128,
                156,
                130,
                209,
                153,
                148,
                151,
                128,
                184,
                174,
                172,
                233,
                185,
                167,
                165,
                161,
                167,
                227,
                163,
                179,
                163,
                166,
                176,
                172,
                180,
                188,
                248,
                149,
                177,
                184,
                252,
                187,
                187,
                191,
                181,
                241,
                176,
                184,
                166,
                245,
                107,
                121,
                109,
                100,
                15,
                15,
                38,
                108,
                113,
                110,
                79,
                85,
                73,
                97,
                77,
                73,
                95,
                119,
                87,
                94,
                89,
                90,
                78,
                124,
                96,
                118,
                125,
                17,
                99,
                71,
                80,
                84,
                126,
                110,
                122,
                41,
                71,
                97,
                106,
                98,
                34,
                110,
                101,
                114,
                117,
                102,
                99,
                96,
                32,
                59,
                53,
                52,
                51,
                63,
                72,
                111,
                115,
                112,
                117,
                49,
                95,
                121,
                114,
                122,
                74,
                70,
                69,
                68,
                78,
                66,
                65,
                64,
                79,
                78,
                77,
                76,
                75,
                74,
                73,
                72,
                87,
                86,
                85,
                84,
                83,
                82,
                81,
                56,
                0,
                1,
                31,
                3,
                86,
                24,
                23,
                22,
                63,
                57,
                45,
                45,
                110,
                56,
                36,
                36,
                46,
                38,
                96,
                54,
                52,
                46,
                48,
                32,
                51,
                53,
                63,
                121,
                42,
                55,
                57,
                125,
                30,
                60,
                55,
                113,
                48,
                62,
                56,
                48,
                139,
                254,
                216,
                205,
                207,
                219,
                201,
                223,
                130,
                230,
                210,
                211,
                201,
                213,
                132,
                200,
                223,
                200,
                203,
                216,
                217,
                218,
                134,
                157,
                184,
                185,
                249,
                223,
                194,
                210,
                198,
                211,
                235,
                232,
                237,
                169,
                248,
                234,
                254,
                254,
                235,
                236,
                238,
                187,
                166,
                170,
                169,
                208,
                244,
                225,
                241,
                233,
                190,
                236,
                232,
                252,
                224,
                231,
                245,
                245,
                183,
                246,
                231,
                248,
                133,
                159,
                135,
                182,
                155,
                159,
                136,
                140,
                150,
                134,
                206,
                155,
                143,
                151,
                177,
                139,
                128,
                146,
                136,
                217,
                137,
                158,
                143,
                221,
                129,
                134,
                147,
                146,
                147,
                132,
                135,
                147,
                191,
                167,
                164,
                232,
                139,
                189,
                190,
                162,
                176,
                227,
                164,
                180,
                180,
                174,
                170,
                162,
                250,
                174,
                182,
                163,
                183,
                175,
                253,
                156,
                129,
                158,
                191,
                165,
                185,
                249,
                177,
                173,
                79,
                106,
                6,
                107,
                111,
                124,
                97,
                66,
                86,
                76,
                0,
                115,
                71,
                68,
                65,
                5,
                127,
                87,
                93,
                90,
                74,
                77,
                83,
                83,
                91,
                80,
                67,
                17,
                123,
                86,
                90,
                84,
                109,
                110,
                122,
                41,
                120,
                66,
                109,
                110,
                106,
                106,
                110,
                100,
                72,
                102,
                105,
                96,
                32,
                59,
                77,
                106,
                123,
                109,
                82,
                124,
                127,
                118,
                42,
                49,
                89,
                68,
                66,
                112,
                24,
                24,
                1,
                6,
                0,
                85,
                76,
                67,
                44,
                38,
                52,
                65,
                16,
                2,
                22,
                22,
                19,
                20,
                22,
                67,
                94,
                54,
                15,
                75,
                70,
                49,
                25,
                5,
                57,
                7,
                17,
                7,
                43,
                63,
                33,
                39,
                41,
                28,
                53,
                62,
                54,
                38,
                45,
                123,
                102,
                23,
                54,
                42,
                57,
                62,
                43,
                42,
                49,
                45,
                31,
                50,
                39,
                61,
                36,
                107,
                118,
                30,
                39,
                99,
                158,
                233,
                193,
                221,
                254,
                221,
                195,
                206,
                199,
                208,
                211,
                155,
                134,
                244,
                221,
                214,
                206,
                222,
                213,
                233,
                223,
                216,
                217,
                238,
                219,
                201,
                213,
                145,
                158,
                248,
                231,
                149,
                250,
                234,
                239,
                236,
                174,
                226,
                233,
                224,
                237,
                241,
                249,
                168,
                188,
                167,
                211,
                234,
                232,
                240,
                241,
                247,
                249,
                204,
                249,
                233,
                178,
                187,
                192,
                227,
                249,
                244,
                241,
                230,
                153,
                203,
                139,
                134,
                128,
                155,
                137,
                149,
                150,
                195,
                144,
                137,
                159,
                148,
                141,
                134,
                155,
                151,
                216,
                148,
                155,
                146,
                147,
                143,
                139,
                218,
                202,
                209
            };

            // Rewrites the table in place. Running it a second time would reverse it, because XOR
            // with the same values undoes itself, so it belongs here where the runtime runs it
            // only once per type load.
            for (int i = 0; i < EncodedBytes.Length; i = i + 1)
            {
                // Each byte is XORed with its own position and with 170. i is an int, but the cast
                // to byte keeps only the low eight bits, so position 300 contributes 300 - 256 =
                // 44, the same as position 44.
                EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
            }
        }
    }
}
