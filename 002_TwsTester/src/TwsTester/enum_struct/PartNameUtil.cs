/*
 * Maps a chip id to a project id byte by testing VersionCheckUtil predicates in a fixed order and
 * returning the first match, so the order decides the result if more than one predicate holds.
 */
using System;

namespace TwsTester.enum_struct
{
    public class PartNameUtil
    {
        public static byte getProjectId(UInt32 chip_id)
        {
            if (VersionCheckUtil.is267(chip_id))
            {
                return mmi_db.dao.C_PROJECT.project_id_267c;
            }
            else if (VersionCheckUtil.is267g(chip_id))
            {
                return mmi_db.dao.C_PROJECT.project_id_267g;
            }
            else if (VersionCheckUtil.is279c(chip_id))
            {
                return mmi_db.dao.C_PROJECT.project_id_279c;
            }
            else if (VersionCheckUtil.is279d(chip_id))
            {
                // 279d shares the 279c project id.
                return mmi_db.dao.C_PROJECT.project_id_279c;
            }
            else if (VersionCheckUtil.is279(chip_id))
            {
                return mmi_db.dao.C_PROJECT.project_id_279;
            }
            else if (VersionCheckUtil.is281(chip_id))
            {
                return mmi_db.dao.C_PROJECT.project_id_281;
            }
            else if (VersionCheckUtil.is327(chip_id))
            {
                return mmi_db.dao.C_PROJECT.project_id_327;
            }
            // Example: an unmatched chip id of 0x1A2B throws "unknow_project_id, chip_id=0x1A2B".
            throw new Exception("unknow_project_id, chip_id=0x" + chip_id.ToString("X"));
        }


    }
}
