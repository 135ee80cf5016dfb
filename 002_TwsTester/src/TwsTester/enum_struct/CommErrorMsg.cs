/*
 * Holds the error message text shared by other code.
 */
namespace TwsTester.enum_struct
{
    public class CommErrorMsg
    {
        public const string msg_not_FileSystemTable = "not_FileSystemTable";
    }
}
