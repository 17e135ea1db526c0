/*
 * A service record from the services API; every field, including EndDate and ServiceEndedYn, keeps
 * the raw string the server sends.
 */
namespace Eonevpn.Core.API.ApiModels
{
    public class Service
    {
        public string SubId { get; set; }
        public string SrvType { get; set; }
        public string PayType { get; set; }
        public string PubIp { get; set; }
        public string EndDate { get; set; }
        public string ConnectType { get; set; }
        public string ServiceEndedYn { get; set; }
    }
}
