/*
 * A notice list item as deserialized from the notices API; RegDate stays a string.
 */
namespace Eonevpn.Core.API.ApiModels
{
    public class Notice
    {
        public long No { get; set; }
        public string Title { get; set; }
        public string RegDate { get; set; }
    }
}
