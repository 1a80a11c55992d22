/*
 * Lets a request override its domain key and domain name by storing them in the context's Items,
 * and resolves each value from the first source that gives one: Items, then the X-VALMEBEX request
 * header, then the query string, then the value in Defaults. A Set call must come before Get on
 * the same context for the override to win.
 */
using System;
using System.Web;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Specialized;

namespace VALMEBEX.WebSync.Server
{
    public static class WebSyncContextExtensions
    {
        public static void SetDomainKey(this WebSyncContext context, Guid domainKey)
        {
            // Throws when Items is null because there is nowhere to keep the override.
            if (context.Items == null)
                throw new Exception("Context must have an Items collection to override the domain key.");
            context.Items["domainKey"] = domainKey;
        }

        public static Guid GetDomainKey(this WebSyncContext context, NameValueCollection headers)
        {
            Guid domainKey = Guid.Empty;
            string domainkeyString = string.Empty;

            if (context.Items != null && context.Items.Contains("domainKey"))
            {
                object domainKeyObject = context.Items["domainKey"];
                if (domainKeyObject != null)
                {
                    // A value in Items that is not a Guid makes the cast throw; the catch swallows
                    // it and the lookup moves on to the header.
                    try
                    {
                        domainKey = (Guid)domainKeyObject;
                    }
                    catch
                    {
                    }
                }
            }

            // Guid.Empty counts as not found, so an empty GUID in Items or a header falls through
            // to the next source. Example: Items has no entry and the header holds text that is
            // not a GUID, so new Guid throws FormatException, it is swallowed, and the query
            // string is tried.
            if (domainKey == Guid.Empty && headers != null)
            {
                domainkeyString = headers["X-VALMEBEX-DomainKey"];
                if (!string.IsNullOrEmpty(domainkeyString))
                {
                    try
                    {
                        domainKey = new Guid(domainkeyString);
                    }
                    catch
                    {
                    }
                }
            }

            if (domainKey == Guid.Empty)
            {
                domainkeyString = context.QueryString["domainKey"];
                if (!string.IsNullOrEmpty(domainkeyString))
                {
                    try
                    {
                        domainKey = new Guid(domainkeyString);
                    }
                    catch
                    {
                    }
                }
            }

            if (domainKey == Guid.Empty)
                domainKey = Defaults.DomainKey;

            return domainKey;
        }

        public static void SetDomainName(this WebSyncContext context, string domainName)
        {
            if (context.Items == null)
                throw new Exception("Context must have an Items collection to override the domain name.");
            context.Items["domainName"] = domainName;
        }

        public static string GetDomainName(this WebSyncContext context, NameValueCollection headers)
        {
            string domainName = string.Empty;

            if (context.Items != null && context.Items.Contains("domainName"))
            {
                object domainKeyObject = context.Items["domainName"];
                if (domainKeyObject != null)
                {
                    try
                    {
                        domainName = (string)domainKeyObject;
                    }
                    catch
                    {
                    }
                }
            }

            // A name needs no parsing; an empty string at any step falls through to the next
            // source, and a missing header gives null, which IsNullOrEmpty also treats as not
            // found.
            if (string.IsNullOrEmpty(domainName) && headers != null)
                domainName = headers["X-VALMEBEX-DomainName"];

            if (string.IsNullOrEmpty(domainName))
                domainName = context.QueryString["domainName"];

            if (string.IsNullOrEmpty(domainName))
                domainName = Defaults.DomainName;

            return domainName;
        }
    }
}
