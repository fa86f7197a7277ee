/*
 * Extension helpers that build a child ServiceCallContext from a RequestContext for a call to a
 * given service.
 */
using NORSAREL.Foundation.SF;
using System;

namespace NORSAREL.Foundation.SF.Extensions
{
    public static class RequestContextExtensions
    {
		public static ServiceCallContext BuildChildServiceCallContext(this RequestContext requestContext,
		  string method, IService service)
		{
			if (requestContext == null) throw new ArgumentNullException(nameof(requestContext));
			// Forwards to the RequestContext's own overload, passing the service's URI.
			return requestContext.BuildChildServiceCallContext(method, service.ServiceUri);
		}
		public static ServiceCallContext BuildChildActorServiceCallContext(this RequestContext requestContext,
			IService service)
		{
			if (requestContext == null) throw new ArgumentNullException(nameof(requestContext));
			// Actor calls use the fixed method name "ASC" and go through the overload above.
			return requestContext.BuildChildServiceCallContext("ASC", service);
		}
	}
}
