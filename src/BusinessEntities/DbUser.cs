/*
 * Plain mutable record of a database principal's id, name and three flags, with no validation.
 */
namespace MetadataCompare.BusinessEntities
{
    public class DbUser
    {
        public int Uid;

        public string Name;

        public bool IsLogin;

        public bool IsSqlRole;

        public bool HasDbAccess;
    }
}
