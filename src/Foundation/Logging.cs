/*
 * Holds two groups of helpers. LoggerExtensions write a plain message through ILogger with an
 * event code as the EventId number. TrackRequestContext turns a finished RequestContext into one
 * Application Insights request telemetry.
 */
using System;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.Logging;
using NORSAREL.Foundation.SF;

namespace NORSAREL.Foundation.Logging
{
    /// <summary>
    /// Logs a plain message with an event code as its EventId.
    /// </summary>
    public static class LoggerExtensions
    {
        public static void Info(this ILogger logger, int eventCode, string message) => Log(logger, LogLevel.Information, eventCode, message, null);

        public static void Warn(this ILogger logger, int eventCode, string message, Exception exception) => Log(logger, LogLevel.Warning, eventCode, message, exception);

        public static void Error(this ILogger logger, int eventCode, string message, Exception exception) => Log(logger, LogLevel.Error, eventCode, message, exception);

        /// <summary>
        /// The formatter returns the message unchanged, so no template placeholders are parsed.
        /// </summary>
        private static void Log(ILogger logger, LogLevel level, int eventCode, string message, Exception exception)
        {
            logger.Log(level, new EventId(eventCode), message, exception, (state, _) => state);
        }
    }
}

namespace NORSAREL.Foundation.AI
{
    public static class TelemetryClientExtensions
    {
        /// <summary>
        /// Tracks the request context as one request telemetry.
        /// </summary>
        public static void TrackRequestContext(this TelemetryClient telemetryClient, RequestContext requestContext)
        {
            // The numeric response code is sent as text, and name, start time, duration and
            // success come from the context as set by Start and Succeeded or Failed.
            var request = new RequestTelemetry(requestContext.Name, requestContext.StartTime, requestContext.Duration, requestContext.ResponseCode.ToString(), requestContext.Success)
            {
                Id = requestContext.Id,
            };
            // The parent id links this request to the calling operation in the telemetry.
            request.Context.Operation.ParentId = requestContext.ParentId;
            // An authenticated user goes into AuthenticatedUserId and any other user into the
            // anonymous user Id, never both.
            if (requestContext.User.Authenticated)
            {
                request.Context.User.AuthenticatedUserId = requestContext.User.UserId;
            }
            else
            {
                request.Context.User.Id = requestContext.User.UserId;
            }

            request.Context.Session.Id = requestContext.User.SessionId;
            request.Properties["UserName"] = requestContext.User.UserName;
            request.Properties["ClientId"] = requestContext.Client.ClientId;
            request.Properties["ClientIp"] = requestContext.Client.ClientIp;
            request.Properties["ClientLocation"] = requestContext.Client.ClientLocation;
            request.Properties["ClientType"] = requestContext.Client.ClientType;
            request.Properties["ClientModel"] = requestContext.Client.ClientModel;
            request.Properties["ClientVersion"] = requestContext.Client.ClientVersion;
            // The data entries are copied after the fixed properties, so a data key such as
            // UserName overwrites the value set above.
            foreach (var item in requestContext.Data)
            {
                request.Properties[item.Key] = item.Value;
            }

            telemetryClient.TrackRequest(request);
        }
    }
}
