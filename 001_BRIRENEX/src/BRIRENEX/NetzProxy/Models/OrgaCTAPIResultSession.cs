/*
 * Holds a session's id, user name and permission list, nested under a session member in a
 * basic-auth result.
 */
namespace BRIRENEX.NetzProxy.Models
{
    public class OrgaCTAPIResultSession
    {
        public string? id { get; set; }
        public string? userName { get; set; }
        public List<string>? permissions { get; set; }
    }

    public class OrgaCTAPIResultBasicAuth
    {
        public OrgaCTAPIResultSession? session { get; set; }
    }
}
