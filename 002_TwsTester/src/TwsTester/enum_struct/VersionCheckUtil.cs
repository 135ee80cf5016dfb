/*
 * Classifies devices and firmware images by matching numeric chip ids and dotted six-field version
 * strings, and throws exceptions with readable messages when a pair does not fit. Version strings
 * are parsed by getCodeVersion, which returns null unless there are exactly six fields, or by
 * toCodeVersion, which throws instead. The is*image predicates read the first field as the family
 * and the second as the variant. Chip predicates test exact ids or inclusive min–max ranges, and
 * because each range contains its exact ids, callers such as checkChipImageVersion and
 * isChipIdMCUCodeMatch test the narrow case before the broad one. Every member is static and no
 * state is kept.
 */
using System;
using System.Windows.Forms;
using TwsTester.mmi_db.dao;

namespace TwsTester.enum_struct
{
    public class VersionCheckUtil
    {
        /// <summary>
        /// Chip ids read from a device. The _min/_max pairs bound the inclusive ranges used by
        /// is279, is281 and is327, and the single values are matched exactly. 279_A equals 279_min
        /// and 281_A equals 281_min, and the 279_C, 279_D and 281_C ids fall inside their family
        /// range, so a range test alone cannot tell variants apart.
        /// </summary>
        public static readonly UInt32 CHIP_ID_VERSION_C = 40309009; // 0x02671111
        public static readonly UInt32 CHIP_ID_VERSION_G = 40309282; // 0x02671222
        public static readonly UInt32 CHIP_ID_VERSION_279_min = 41484288; // 0x02790000
        public static readonly UInt32 CHIP_ID_VERSION_279_max = 41523609; // 0x02799999
        public static readonly UInt32 CHIP_ID_VERSION_279_A = 41484288; // 0x02790000
        public static readonly UInt32 CHIP_ID_VERSION_279_C = 41488657; // 0x02791111
        public static readonly UInt32 CHIP_ID_VERSION_279_D = 41488658; // 0x02791112
        public static readonly UInt32 CHIP_ID_VERSION_281_min = 42008576; // 0x02810000
        public static readonly UInt32 CHIP_ID_VERSION_281_max = 42047897; // 0x02819999
        public static readonly UInt32 CHIP_ID_VERSION_281_A = 42008576; // 0x02810000
        public static readonly UInt32 CHIP_ID_VERSION_281_C = 42012689; // 0x02811011
        public static readonly UInt32 CHIP_ID_VERSION_327_min = 52887552; // 0x03270000
        public static readonly UInt32 CHIP_ID_VERSION_327_max = 52926873; // 0x03279999

        /// <summary>
        /// Threshold for isImageFormatAWDC: any six-field MCU version greater than or equal to
        /// this, compared field by field, counts as the newer image format.
        /// </summary>
        public static readonly byte[] MCU_VERSION_IMAGE_FORMAT_AWDC = { 1, 3, 0, 0, 0, 0 };

        /// <summary>
        /// The img_header_data_t.format_version value that checkImageData requires for most chips
        /// and rejects for CHIP_ID_VERSION_G.
        /// </summary>
        public static readonly UInt16 FORMAT_VERSION_CRC32 = 5;

        /// <summary>
        /// First-field values of a six-field image version, one per family; the is*image methods
        /// test the same numbers (1 to 4) as literals.
        /// </summary>
        public const byte image_version_prj_267 = 1;
        public const byte image_version_prj_279 = 2;
        public const byte image_version_prj_281 = 3;
        public const byte image_version_prj_327 = 4;

        /// <summary>
        /// Second-field values that pick the variant within a family. The same number recurs across
        /// families (100 for both the 279C and 281 dongles, and 1 and 2 in several), so a check
        /// must always pair it with the first field.
        /// </summary>
        public const byte image_version_MAIN_279C = 2;
        public const byte image_version_MAIN_279C_dongle = 100;
        public const byte image_version_MAIN_279C_ha = 200;
        public const byte image_version_MAIN_281 = 1;
        public const byte image_version_MAIN_281C = 2;
        public const byte image_version_MAIN_281_dongle = 100;
        public const byte image_version_MAIN_281C_dongle = 101;
        public const byte image_version_MAIN_327 = 1;

        /// <summary>
        /// V4，380 ECO Update TABLE：1(287)、2(EVB)、B(QA20/HA Ver1.0)、C(HA Ver1.1)、3(Power parameter update)、4(Change ADAG clock recover)、5(Change sniff timing)，新增ECO會是6
        /// </summary>
        /// <param name="eco"></param>
        /// <returns></returns>
        public static byte getDatabaseECO(byte project_id, byte eco)
        {
            // Maps an ECO number to the value used for the database, and rewrites only two cases:
            // ECO 3 on project_id_279c becomes 2, and ECO 1 on project_id_281 becomes 0. For
            // example, (279c, 3) returns 2, (279c, 1) returns 1 and (281, 3) returns 3 unchanged.
            if (project_id == C_PROJECT.project_id_279c)
            {
                if (eco == 3)
                {
                    return 2;
                }
            }
            else
            {
                if (project_id == C_PROJECT.project_id_281)
                {
                    if (eco == 1)
                    {
                        return 0;
                    }
                }
            }
            return eco;
        }

        // 281：優化代碼配合service_mode_281_ios.h
        public static bool is281AncPartNumber(byte part_id)
        {
            // True for part ids 147 and 149 only.
            return part_id == 147 || 149 == part_id;
        }

        public static void checkChipImageVersion(UInt32 chip_id, string image_version)
        {
            LogBinMsg.getLog().log("[checkChipImageVersion] 0x" + chip_id.ToString("X") + "," + image_version);
            // Image branches run from narrow to broad. A 2.2, 2.100 or 2.200 image also satisfies
            // is279image, and a 3.2 image also satisfies is281image, so the C checks must come
            // first, and 1.3 is tested before the 1.2 case. A two-field string matches none of the
            // six-field tests but still reaches is267image, which accepts it. A non-numeric field
            // throws from Convert.ToByte before any branch is chosen.
            if (is327image(image_version))
            {
                if (!is327(chip_id))
                {
                    throw new Exception("DUT Not PAU20xx Series");
                }
            }
            else if (is279Cimage(image_version))
            {
                // A 279C-family image is accepted on either the 279_C or the 279_D chip id, but
                // not on 279_A or on other ids in the 279 range.
                if (!is279c(chip_id) && !is279d(chip_id))
                {
                    throw new Exception("DUT Not PAU18xx Series");
                }
            }
            else if (is279image(image_version))
            {
                // Any other 2.x image only needs a chip id somewhere in the inclusive 279 range,
                // which also contains the C and D ids.
                if (!is279(chip_id))
                {
                    throw new Exception("DUT Not PAU18xx Series");
                }
            }
            else if (is281Cimage(image_version))
            {
                // A 3.2 image requires the exact 281_C chip id, not just any id in the 281 range.
                if (!is281c(chip_id))
                {
                    throw new Exception("DUT Not PAU17xxx/PAU19xxx Series");
                }
            }
            else if (is281image(image_version))
            {
                // 3.2 images were caught above, so this branch handles 3.1, 3.100 and 3.101, each
                // accepted on any chip id in the 281 range, 281_C included.
                if (!is281(chip_id))
                {
                    throw new Exception("DUT Not PAU17xx/PAU19xx Series");
                }
            }
            else if (is267Gimage(image_version))
            {
                if (!is267g(chip_id))
                {
                    throw new Exception("DUT Not PAU16xx(G) Series");
                }
            }
            else if (is267image(image_version))
            {
                // This branch also receives two-field strings accepted by is267image, and it needs
                // the exact C chip id.
                if (!is267(chip_id))
                {
                    throw new Exception("DUT Not PAU16xx(F) Series");
                }
            }
            else
            {
                // Reached by six-field versions whose first two fields match no family, such as
                // 4.2.x, 3.5.x or 1.4.x, and by strings with other than two or six fields.
                throw new Exception("Unknown Image Version : " + image_version);
            }
        }

        /// <summary>
        /// 在產線上，load fail的時候不會刻錄，頭三個byte看不到，這時fw_ver會有問題。
        /// 故在軟件上，檢查DSP, MCU HW AIF version相同。
        /// </summary>
        public static void checkHWAIF(string mcu_version, string dsp_version)
        {
            // Both strings must be six numeric fields or toCodeVersion throws. Only the fourth
            // field (index 3) is compared, so 2.2.0.5.1.1 and 2.2.9.5.0.0 pass, while 2.2.0.5.1.1
            // and 2.2.0.6.1.1 throw.
            byte[] mcu_temp = toCodeVersion(mcu_version);
            byte[] dsp_temp = toCodeVersion(dsp_version);
            if (mcu_temp[3] != dsp_temp[3])
            {
                throw new Exception("'MCU and DSP HWAIF Version' must be the same, MCU_version=" + mcu_version + ", DSP_version=" + dsp_version);
            }
        }

        /// <summary>
        /// Applies three tiers of header rules. CHIP_ID_VERSION_C must have no code_header.
        /// CHIP_ID_VERSION_G needs a code_header and a format_version other than
        /// FORMAT_VERSION_CRC32. Every other id, unknown ones included, needs a code_header and
        /// format_version equal to FORMAT_VERSION_CRC32. The header test runs before the format
        /// test, so a missing header is the error reported even when the format would also fail.
        /// </summary>
        public static void checkImageData(img_header_data_t t, UInt32 chip_id)
        {
            // 267
            if (chip_id == CHIP_ID_VERSION_C)
            {
                if (t.code_header != null)
                {
                    throw new Exception("image_header_format_not_match");
                }
            }
            // G
            else if (chip_id == CHIP_ID_VERSION_G)
            {
                if (t.code_header == null)
                {
                    throw new Exception("image_header_format_not_match");
                }
                if (t.format_version == FORMAT_VERSION_CRC32)
                {
                    throw new Exception("image_format_not_match");
                }
            }
            // 279, 281, 327
            else
            {
                if (t.code_header == null)
                {
                    throw new Exception("image_header_format_not_match");
                }
                if (t.format_version != FORMAT_VERSION_CRC32)
                {
                    throw new Exception("image_format_not_match");
                }
            }
        }

        /// <summary>
        /// Returns whether the MCU version's family and variant fields fit the chip id; the version
        /// must be six numeric fields or toCodeVersion throws. Branch order matters: the 279 C/D
        /// ids and 279_A are tested before the whole 279 range, and 281_C before the 281 range,
        /// because the range tests include those ids. For example, chip 279_C accepts 2.100.x, chip
        /// 279_A needs 2.1.x, and other ids in the 279 range accept any 2.x. Ids outside every
        /// known value return false.
        /// </summary>
        public static bool isChipIdMCUCodeMatch(UInt32 chip_id, string muc_version)
        {
            byte[] mcu_version = toCodeVersion(muc_version);
            if (chip_id == CHIP_ID_VERSION_C)
            {
                return mcu_version[0] == 1 && mcu_version[1] == 2; // 267,2
            }
            else if (chip_id == CHIP_ID_VERSION_G)
            {
                return mcu_version[0] == 1 && mcu_version[1] == 3; // 267,3
            }
            else if (is279c(chip_id) || is279d(chip_id))
            {
                return mcu_version[0] == 2 && (mcu_version[1] == image_version_MAIN_279C || mcu_version[1] == image_version_MAIN_279C_dongle || mcu_version[1] == image_version_MAIN_279C_ha); // 279,2,100,200
            }
            else if (chip_id == CHIP_ID_VERSION_279_A)
            {
                return mcu_version[0] == 2 && mcu_version[1] == 1; // 279,1
            }
            else if (is279(chip_id)) // 279
            {
                return mcu_version[0] == 2;
            }
            else if (is281c(chip_id)) // 281C
            {
                // 281_C accepts second field 2 or 101 only, while other ids in the 281 range,
                // tested next, accept 1 or 100; both share first field 3.
                return mcu_version[0] == 3 && (mcu_version[1] == image_version_MAIN_281C || mcu_version[1] == image_version_MAIN_281C_dongle); // 281,2,101(281C_dongle)
            }
            else if (is281(chip_id)) // 281
            {
                return mcu_version[0] == 3 && (mcu_version[1] == image_version_MAIN_281 || mcu_version[1] == image_version_MAIN_281_dongle); // 281,1,100(dongle)
            }
            else if (is327(chip_id)) // 327
            {
                return mcu_version[0] == 4;
            }
            return false;
        }

        /// <summary>
        /// Inclusive range test; is281 and is279 below follow the same pattern with their own
        /// bounds.
        /// </summary>
        public static bool is327(UInt32 chip_id)
        {
            return chip_id >= CHIP_ID_VERSION_327_min && chip_id <= CHIP_ID_VERSION_327_max;
        }

        public static bool is281(UInt32 chip_id)
        {
            return chip_id >= CHIP_ID_VERSION_281_min && chip_id <= CHIP_ID_VERSION_281_max;
        }

        /// <summary>
        /// The exact-match predicates from here on are each true for the one constant shown beside
        /// them; is281b matches CHIP_ID_VERSION_281_A, which equals the 281 range minimum.
        /// </summary>
        public static bool is281b(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_281_A; // 0x02810000
        }

        public static bool is281c(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_281_C; // 0x02811011
        }

        public static bool is279(UInt32 chip_id)
        {
            return chip_id >= CHIP_ID_VERSION_279_min && chip_id <= CHIP_ID_VERSION_279_max;
        }

        public static bool is279c(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_279_C;
        }

        public static bool is279d(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_279_D;
        }

        public static bool is279a(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_279_A; // 0x02790000
        }

        public static bool is267g(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_G; // 0x02671222
        }

        public static bool is267(UInt32 chip_id)
        {
            return chip_id == CHIP_ID_VERSION_C; // 0x02671111
        }

        //######################################
        //--------------------------------------
        public static bool is267image(string image_version)
        {
            // A two-field string is accepted before any parsing, so "1.2" and "9.9" both return
            // true; this is how checkChipImageVersion handles two-field versions.
            if (image_version.Split('.').Length == 2)
            {
                return true;
            }

            // A six-field string must start 1.2; any other length gives null and returns false.
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 1 && version[1] == 2;// 267,2
        }
        public static bool is267Gimage(string image_version)
        {
            // Each image predicate below has one shape. It parses with getCodeVersion and returns
            // false for anything not six fields, then compares the family and variant fields. A
            // field that is non-numeric or above 255 throws from Convert.ToByte instead of
            // returning false.
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 1 && version[1] == 3;// 267,3
        }

        public static bool is279image(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            // Any second field is accepted, so this is true for every 2.x image, including the
            // 279C variants that is279Cimage also matches.
            return version[0] == 2;
        }
        public static bool is279Cimage(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            // Groups the headset (2), dongle (100) and HA (200) variants; each of the three
            // methods below tests one of them alone.
            return version[0] == 2 && (version[1] == image_version_MAIN_279C || version[1] == image_version_MAIN_279C_dongle || version[1] == image_version_MAIN_279C_ha); // 279,2,100/200(C_dongle/HA)
        }
        public static bool is279Cimage_headset(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 2 && version[1] == image_version_MAIN_279C; // 279,2
        }
        public static bool is279Cimage_dongle(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 2 && version[1] == image_version_MAIN_279C_dongle; // 279,100(dongle)
        }
        public static bool is279Cimage_ha(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 2 && version[1] == image_version_MAIN_279C_ha; // 279,200(dongle HA)
        }

        public static bool is281image_dongle(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 3 && version[1] == image_version_MAIN_281_dongle; // 281,100(dongle)
        }
        public static bool is281image(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            // Accepts all four 281 variants (1, 2, 100, 101), so it is also true for every image
            // that is281Cimage or is281Cimage_dongle accepts; callers that need the C variant test
            // it first.
            return version[0] == 3 && (version[1] == image_version_MAIN_281 || version[1] == image_version_MAIN_281C || version[1] == image_version_MAIN_281_dongle || version[1] == image_version_MAIN_281C_dongle); // 281,1,2,100,101(281C_dongle)
        }
        public static bool is281Cimage(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            // Same test as is281Cimage_headset below: only second field 2 matches, not the 101
            // dongle.
            return version[0] == 3 && version[1] == image_version_MAIN_281C; // 281,2
        }
        public static bool is281Cimage_dongle(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 3 && version[1] == image_version_MAIN_281C_dongle;// 281,101(281C_dongle)
        }
        public static bool is281Cimage_headset(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 3 && version[1] == image_version_MAIN_281C;// 281,2
        }


        public static bool is327image(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            // Unlike the other families, 327 images must have second field 1; 4.2.x and higher
            // fail here.
            return version[0] == 4 && version[1] == image_version_MAIN_327; // 327,1
        }
        /// <summary>
        /// Maps a version to an IC type with the broad family tests, in the order 327, 281, 279 and
        /// 267G. A 1.2.x image, a two-field 267 string, or any version that is not six fields
        /// matches none of them and throws.
        /// </summary>
        public static anc_tuning_2020.manual.ICType getICType(string image_version)
        {
            if (is327image(image_version))
            {
                return anc_tuning_2020.manual.ICType.PRU327;
            }
            else if (is281image(image_version))
            {
                return anc_tuning_2020.manual.ICType.PRU281;
            }
            else if (is279image(image_version))
            {
                return anc_tuning_2020.manual.ICType.PRU279;
            }
            else if (is267Gimage(image_version))
            {
                return anc_tuning_2020.manual.ICType.PRU267;
            }
            else
            {
                throw new Exception("unknown_type : image_version=" + image_version);
            }
        }

        public static bool is281image_headset(string image_version)
        {
            byte[] version = getCodeVersion(image_version);
            if (version == null)
            {
                return false;
            }
            return version[0] == 3 && version[1] == image_version_MAIN_281; // 281,1
        }

        //######################################


        public static bool is327project(byte project_id)
        {
            return project_id == C_PROJECT.project_id_327;
        }

        public static bool is281project(byte project_id)
        {
            // True for all four 281 project ids, C and dongle variants included; is281cproject
            // below narrows this to the two C ids.
            if (project_id == C_PROJECT.project_id_281
                || project_id == C_PROJECT.project_id_281_dongle
                || project_id == C_PROJECT.project_id_281c
                || project_id == C_PROJECT.project_id_281c_dongle)
            {
                return true;
            }
            return false;
        }

        public static bool is281cproject(byte project_id)
        {
            if (project_id == C_PROJECT.project_id_281c || project_id == C_PROJECT.project_id_281c_dongle)
            {
                return true;
            }
            return false;
        }

        public static bool is279cproject(byte project_id)
        {
            if (project_id == C_PROJECT.project_id_279c
                || project_id == C_PROJECT.project_id_279c_dongle
                || project_id == C_PROJECT.project_id_279c_ha)
            {
                return true;
            }
            return false;
        }

        public static string getImageVersionFormat(byte project_id)
        {
            // Returns the expected version pattern for a project, with x standing for any field;
            // for example, project_id_279c_dongle gives "2.100.x.x.x.x". Only the ten ids listed
            // are known, and any other id throws.
            if (project_id == C_PROJECT.project_id_267c) return "1.2.x.x.x.x";
            if (project_id == C_PROJECT.project_id_267g) return "1.3.x.x.x.x";

            if (project_id == C_PROJECT.project_id_279) return "2.1.x.x.x.x";
            if (project_id == C_PROJECT.project_id_279c) return "2." + image_version_MAIN_279C + ".x.x.x.x"; // 279,2
            if (project_id == C_PROJECT.project_id_279c_dongle) return "2." + image_version_MAIN_279C_dongle + ".x.x.x.x"; // 279,100(dongle)
            if (project_id == C_PROJECT.project_id_279c_ha) return "2." + image_version_MAIN_279C_ha + ".x.x.x.x"; // 279,200(dongle HA)

            if (project_id == C_PROJECT.project_id_281) return "3.1.x.x.x.x";
            if (project_id == C_PROJECT.project_id_281_dongle) return "3." + image_version_MAIN_281_dongle + ".x.x.x.x"; // 281,100(dongle)
            if (project_id == C_PROJECT.project_id_281c) return "3." + image_version_MAIN_281C + ".x.x.x.x"; // 281,2
            if (project_id == C_PROJECT.project_id_281c_dongle) return "3." + image_version_MAIN_281C_dongle + ".x.x.x.x"; // 281,101(281C_dongle)

            throw new Exception("unknow_project_id, project_id=" + project_id);
        }

        public static byte toProjectId(string image_verison)
        {
            // Any version with fewer than six fields is taken as a 267c project with no further
            // checks.
            if (image_verison.Split('.').Length < 6)
            {
                return C_PROJECT.project_id_267c;
            }
            // Narrow tests come before broad ones. The dongle and HA variants come before the 2.2
            // headset, and all 279C variants come before is279image, which turns 2.1 and any other
            // 2.x into project_id_279. The 3.100 dongle comes before 3.1. A version with more than
            // six fields fails every predicate, so it can only match the "4." prefix or throw.
            if (is267Gimage(image_verison)) return C_PROJECT.project_id_267g;
            if (is267image(image_verison)) return C_PROJECT.project_id_267c;
            if (is279Cimage_dongle(image_verison)) return C_PROJECT.project_id_279c_dongle;
            if (is279Cimage_ha(image_verison)) return C_PROJECT.project_id_279c_ha;
            if (is279Cimage_headset(image_verison)) return C_PROJECT.project_id_279c; // 279,2
            if (is279image(image_verison)) return C_PROJECT.project_id_279;
            if (is281image_dongle(image_verison)) return C_PROJECT.project_id_281_dongle;
            if (is281image_headset(image_verison)) return C_PROJECT.project_id_281; // 281,1
            if (is281Cimage_dongle(image_verison)) return C_PROJECT.project_id_281c_dongle;
            if (is281Cimage(image_verison)) return C_PROJECT.project_id_281c;
            // 327 is recognised by text prefix alone, so any second field maps here. A six-field
            // "4.x" string has already been parsed by the predicates above, so a non-numeric field
            // would have thrown first.
            if (image_verison.StartsWith("4.")) return C_PROJECT.project_id_327; // 327,1
            // Reached by six-field versions whose first two fields match no known project, such as
            // 3.5.x or 1.4.x, and by longer strings that do not start with "4.".
            throw new Exception("unknow_project_id, image_version=" + image_verison);
        }

        // 第一碼與第二碼（1st BYTE, 2nd BYTE）互相compare是否相同
        // 第一碼與第二碼（1st BYTE, 2nd BYTE）與image的format是否相同，並且要加code size一起比較
        // !!! IMPORTANT !!! 這函數不可用於壓縮燒錄工具checkSelectFileVersion是否match build img version
        // 因為不同版號的 build img version 存在，而且其images version (檔名)也不同
        public static Boolean isCodeVersionMatchFirst2(string version1, string version2)
        {
            // version1 must be six numeric fields or toCodeVersion throws, while version2 may have
            // any number of fields.
            byte[] arr1 = toCodeVersion(version1);
            byte[] arr2 = getCodeVersion(version2);// 可為null; // version2 是 image的 row_version。因為row_version允許是null，故改用test
            // When version2 is not six fields it is treated as 267, so the result is true only if
            // version1 starts 1.2: ("1.2.0.0.0.0", "5.1") gives true and ("2.2.0.0.0.0", "5.1")
            // gives false.
            if (arr2 == null)
            {// 若image_version為null，則為267?
                return (arr1[0] == 1 && arr1[1] == 2) ? true : false; // 267,2
            }
            // Otherwise only the first two fields are compared: "2.100.1.0.0.0" matches
            // "2.100.9.9.9.9" but not "2.2.1.0.0.0".
            return arr1[0] == arr2[0] && arr1[1] == arr2[1] ? true : false;
        }

        // 取得image version的format並parse。
        // 可為null, 當不是6項時。
        public static byte[] getCodeVersion(string version_str)
        {
            string[] str_list = version_str.Split('.');
            byte[] arr = new byte[str_list.Length];
            // Exactly six dot-separated fields are required, so "1.2.3" and "1.2.3.4.5.6.7" both
            // give null. Each field must parse as 0 to 255 or Convert.ToByte throws.
            if (str_list.Length != 6)
            {
                return null;
            }
            for (int i = 0; i < str_list.Length; i++)
            {
                arr[i] = Convert.ToByte(str_list[i]);
            }
            return arr;
        }

        // 取得image version的format並parse。
        // 格式必須為6項
        public static byte[] toCodeVersion(string version_str)
        {
            string[] str_list = version_str.Split('.');
            byte[] arr = new byte[str_list.Length];
            // Same parsing as getCodeVersion, but a wrong field count throws instead of returning
            // null; callers use it where the string must be a full version.
            if (str_list.Length != 6)
            {
                throw new Exception("image version length error");
            }
            for (int i = 0; i < str_list.Length; i++)
            {
                arr[i] = Convert.ToByte(str_list[i]);
            }
            return arr;
        }

        /// <summary>
        /// !!! IMPORTANT !!! 
        /// 第一碼與第二碼（1st BYTE, 2nd BYTE）互相compare是否相同
        /// 第一碼與第二碼（1st BYTE, 2nd BYTE）與image的format是否相同，並且要加code size一起比較
        /// !!! IMPORTANT !!!
        /// 這函數不可用於壓縮燒錄工具checkSelectFileVersion是否match build img version
        /// 因為不同版號的 build img version 存在，而且其images version (檔名)也不同
        /// </summary>
        public static bool isCodeVersionMatchFirst2_HA(string version1, string version2)
        {
            // Both strings must be six fields. The result is true only when both are 279-family
            // images whose second field is 2 or 200, in any pairing, so 2.2.x matches 2.200.x, but
            // a 2.100 dongle or a 2.1 image on either side does not.
            byte[] version = toCodeVersion(version1);
            byte[] zuo_version = toCodeVersion(version2);
            if (version[0] != 2)
            {
                return false;
            }
            if (zuo_version[0] != 2)
            {
                return false;
            }
            return
                ((version[1] == image_version_MAIN_279C || version[1] == image_version_MAIN_279C_ha) &&
                (zuo_version[1] == image_version_MAIN_279C || zuo_version[1] == image_version_MAIN_279C_ha));
        }

        public static Boolean isImageFormatAWDC(UInt32 chip_id)
        {
            // Only CHIP_ID_VERSION_C is treated as the older format; every other chip id, unknown
            // ones included, counts as the newer image format.
            if (chip_id == VersionCheckUtil.CHIP_ID_VERSION_C)
            {
                return false;
            }
            return true;
        }

        public static Boolean isImageFormatAWDC(string muc_version)
        {
            try
            {
                // Parsing errors are rethrown with the offending version in the message; only the
                // inner message text is carried over, not the inner exception.
                return isImageFormatAWDC(toCodeVersion(muc_version));
            }
            catch (Exception e)
            {
                throw new Exception("MCU Version format error : " + muc_version + "\n\r" + e.Message);
            }
        }

        /// <summary>
        /// image-less的format導入後，version會從1.3.0.0.0.0開始，所以都會比earlyPR2的1.2.20.2.24.1大
        /// </summary>
        /// <returns>支援image-less的format (AWDC)</returns>
        public static Boolean isImageFormatAWDC(byte[] mcu_version)
        {
            // Argument order matters, because isGreaterEqaulThan asks whether the second array is
            // at least the first. This is true when mcu_version ≥ 1.3.0.0.0.0. For example,
            // 1.2.20.2.24.1 differs at the second field (2 < 3) and returns false, while
            // 1.3.0.0.0.0 itself and 2.0.0.0.0.0 return true.
            return isGreaterEqaulThan(VersionCheckUtil.MCU_VERSION_IMAGE_FORMAT_AWDC, mcu_version);
        }

        /// <summary>
        /// Compares two six-byte versions field by field, most significant first, and returns true
        /// when test_version is greater than or equal to version; the first differing field decides
        /// and later fields are ignored.
        /// </summary>
        public static Boolean isGreaterEqaulThan(byte[] version, byte[] test_version)
        {
            if (version == null || test_version == null)
            {
                throw new Exception("version can not be empty");
            }
            if (version.Length != 6)
            {
                throw new Exception("version length error");
            }
            if (test_version.Length != 6)
            {
                throw new Exception("version length error");
            }

            for (int i = 0; i < test_version.Length; i++)
            {

                byte b = version[i];
                byte test = test_version[i];
                // Against version 1.3.0.0.0.0, test 1.3.0.0.0.5 has fields 0 to 4 equal and 5 > 0
                // in field 5, so the result is true. Test 1.2.9.9.9.9 has 2 < 3 in field 1, so the
                // result is false even though its later fields are larger.
                if (b != test)
                {// 若不等於只需檢查是大於
                    if (test > b)
                    {
                        return true;
                    }
                    else if (test < b)
                    {
                        return false;
                    }
                }
                //別忘了和繼續往下檢查...
            }
            // All six fields are equal, so the versions are the same and the result is true.
            return true;
        }//isGreaterEqaulThan
    }
}
