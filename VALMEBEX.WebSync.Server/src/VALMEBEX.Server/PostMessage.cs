namespace VALMEBEX.Server
{
    /// <summary>
    /// The page that relays requests from a page of another origin: it is loaded in a frame from
    /// the server's origin, posts each request that the parent window sends it with postMessage,
    /// and posts the reply back.
    /// </summary>
    public static class PostMessage
    {
        public const string Frame = @"<!DOCTYPE html>
<html><head><title></title></head><body><script>
window.addEventListener('message', function (e) {
  var request = JSON.parse(e.data), xhr = new XMLHttpRequest();
  xhr.open('POST', location.pathname, true);
  xhr.setRequestHeader('Content-Type', 'application/json');
  for (var name in request.headers || {}) { xhr.setRequestHeader(name, request.headers[name]); }
  xhr.onreadystatechange = function () {
    if (xhr.readyState == 4) {
      e.source.postMessage(JSON.stringify({ id: request.id, statusCode: xhr.status, content: xhr.responseText }), e.origin);
    }
  };
  xhr.send(request.content);
}, false);
</script></body></html>";
    }
}
