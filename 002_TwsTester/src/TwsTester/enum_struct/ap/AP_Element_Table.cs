namespace TwsTester.enum_struct.ap
{
    public class AP_Element_Table
    {
        /// <summary>
        /// The uuid of an application table image.
        /// </summary>
        public enum UUID_Name
        {
            TABL,
        }
    }
}
