/*
 * Describes one request handled by an actor, with its kind, name, generated id, parent, client,
 * user and data. Start stamps the start time and starts a stopwatch. Succeeded or Failed then
 * records the elapsed duration, response code and outcome. BuildChildServiceCallContext copies the
 * request's caller details into a context for a further call. The accessor holds the current
 * context in a plain settable property.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NORSAREL.Foundation.Sys;

namespace NORSAREL.Foundation.SF
{
    /// <summary>
    /// One request that an actor handles: an action call (ASC), a timer callback (ATC) or a reminder
    /// callback (ARC), with its own operation id, DI scope and outcome.
    /// </summary>
    public class RequestContext
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();

        public RequestContext()
        {
        }

        public RequestContext(string kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public string Kind { get; }
        public string Name { get; }
        /// <summary>
        /// Each context gets a new GUID in the "N" format, 32 hex digits without dashes, used as
        /// the operation id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string ParentId { get; set; }
        public RequestClient Client { get; } = new RequestClient();
        public RequestUser User { get; } = new RequestUser();
        public Dictionary<string, string> Data { get; } = new Dictionary<string, string>();
        /// <summary>
        /// This stays null until a caller assigns it.
        /// </summary>
        public IServiceProvider Services { get; set; }
        public DateTimeOffset StartTime { get; private set; }
        public TimeSpan Duration { get; private set; }
        public int ResponseCode { get; private set; }
        public bool Success { get; private set; }

        public void Start()
        {
            // Without a call to Start, StartTime stays default and the stopwatch stays at zero, so
            // the recorded Duration is zero.
            StartTime = Time.Now;
            _stopwatch.Restart();
        }

        public void Succeeded(int responseCode) => End(responseCode, true);

        public void Failed(int responseCode) => End(responseCode, false);

        /// <summary>
        /// A context for a call made from this request: this request's operation id as its source,
        /// its client, user, session and data, and a new sequence number.
        /// </summary>
        public ServiceCallContext BuildChildServiceCallContext(string method, Uri serviceUri)
        {
            return new ServiceCallContext
            {
                SequenceNumber = Guid.NewGuid().ToString("N"),
                SourceOperationId = Id,
                ClientId = Client.ClientId,
                ClientIp = Client.ClientIp,
                ClientLocation = Client.ClientLocation,
                ClientType = Client.ClientType,
                ClientModel = Client.ClientModel,
                ClientVersion = Client.ClientVersion,
                AuthenticatedUserId = User.Authenticated ? User.UserId : null,
                AnonymousUserId = User.Authenticated ? null : User.UserId,
                UserName = User.UserName,
                SessionId = User.SessionId,
                Data = new Dictionary<string, string>(Data),
            };
        }

        private void End(int responseCode, bool success)
        {
            // The stopwatch keeps running. A second Succeeded or Failed overwrites all three
            // values with a later duration.
            Duration = _stopwatch.Elapsed;
            ResponseCode = responseCode;
            Success = success;
        }
    }

    public class RequestClient
    {
        public string ClientId { get; set; }
        public string ClientIp { get; set; }
        public string ClientLocation { get; set; }
        public string ClientType { get; set; }
        public string ClientModel { get; set; }
        public string ClientVersion { get; set; }
    }

    public class RequestUser
    {
        public string UserId { get; set; }
        public bool Authenticated { get; set; }
        public string UserName { get; set; }
        public string SessionId { get; set; }
    }

    public interface IRequestContextAccessor
    {
        RequestContext RequestContext { get; set; }
    }

    /// <summary>
    /// The context is an ordinary property, so every holder of the same accessor sees whichever
    /// context was assigned last.
    /// </summary>
    public class RequestContextAccessor : IRequestContextAccessor
    {
        public RequestContext RequestContext { get; set; }
    }
}
