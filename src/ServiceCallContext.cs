using System.Collections.Generic;

namespace NORSAREL.Foundation.SF
{
    /// <summary>
    /// What a caller hands an actor action as its last argument: the call's sequence number, the
    /// calling operation, and the client, user and data the request was made for.
    /// </summary>
    public class ServiceCallContext
    {
        public string SequenceNumber { get; set; }
        public string SourceOperationId { get; set; }
        public string ClientId { get; set; }
        public string ClientIp { get; set; }
        public string ClientLocation { get; set; }
        public string ClientType { get; set; }
        public string ClientModel { get; set; }
        public string ClientVersion { get; set; }
        public string AuthenticatedUserId { get; set; }
        public string AnonymousUserId { get; set; }
        public string UserName { get; set; }
        public string SessionId { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }
}
