namespace TwsTester.mmi_db.dao
{
    /// <summary>
    /// Project ids, as the full-image header carries them. 267c is the smallest; 327 is above
    /// every project whose header CRC may be left unset.
    /// </summary>
    public class C_PROJECT
    {
        public const byte project_id_267c = 1;
        public const byte project_id_267g = 2;
        public const byte project_id_279 = 3;
        public const byte project_id_279c = 4;
        public const byte project_id_279c_dongle = 5;
        public const byte project_id_279c_ha = 6;
        public const byte project_id_281 = 7;
        public const byte project_id_281_dongle = 8;
        public const byte project_id_281c = 9;
        public const byte project_id_281c_dongle = 10;
        public const byte project_id_327 = 11;
    }
}
