using System;
using System.Web;
using System.Web.Routing;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Serves a route with a new instance of a handler type.
    /// </summary>
    public class RouteHandler : IRouteHandler
    {
        private readonly Type HandlerType;

        public RouteHandler(Type handlerType)
        {
            HandlerType = handlerType;
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return (IHttpHandler)Activator.CreateInstance(HandlerType);
        }

        /// <summary>
        /// Adds a route for a URL to the application's route table.
        /// </summary>
        /// <param name="url">The URL pattern, such as "websync.ashx".</param>
        /// <param name="handlerType">The handler type that serves it.</param>
        /// <param name="first">Whether the route goes before the routes already added.</param>
        public static void AddRoute(string url, Type handlerType, bool first)
        {
            var route = new Route(url, new RouteHandler(handlerType));
            using (RouteTable.Routes.GetWriteLock())
            {
                if (first)
                    RouteTable.Routes.Insert(0, route);
                else
                    RouteTable.Routes.Add(route);
            }
        }
    }
}
