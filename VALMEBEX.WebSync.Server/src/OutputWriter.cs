/*
 * Writes a response body either as plain JSON or, when the query carries a jsonp callback name
 * that matches a strict identifier-path pattern, as a JavaScript call to that callback with the
 * body passed as a JSON string.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace VALMEBEX.WebSync.Server
{
  internal static class OutputWriter
  {
    /// <summary>
    /// Accepts dotted identifier paths with numeric indexes, such as "cb" or
    /// "app.handlers[0].done"; parentheses, quotes or spaces fail, so "alert(1)" is rejected.
    /// </summary>
    private static readonly Regex CallbackPattern = new Regex(
      @"^[A-Za-z_$][\w$]*(\[\d+\])*(\.[A-Za-z_$][\w$]*(\[\d+\])*)*$",
      RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static void Write(HttpContextBase context, string content)
    {
      context.Response.ContentEncoding = Encoding.UTF8;
      var jsonp = context.Request.QueryString["jsonp"];
      // An invalid callback name falls back to plain JSON instead of raising an error.
      if (string.IsNullOrEmpty(jsonp) || !IsCallbackName(jsonp))
      {
        context.Response.ContentType = "application/json";
        context.Response.Write(content);
      }
      else
      {
        context.Response.ContentType = "text/javascript";
        // The content is serialized as a JSON string, so the callback receives text rather than a
        // parsed object, and the if guard skips the call when the callback path evaluates falsy.
        context.Response.Write("if(" + jsonp + ")" + jsonp + "(" + Json.Serialize<string>(content) + ");");
      }
    }

    internal static bool IsCallbackName(string name)
    {
      return CallbackPattern.IsMatch(name);
    }
  }
}
