#!/usr/bin/env bash
# Builds the LobbyCentral site and serves it: fastcgi-mono-server4 runs the site and nginx
# answers HTTP in front of it. Ctrl-C stops both.
# Settings (environment): HOST (127.0.0.1), PORT (8080), FCGI_PORT (9000), and SITE_DIR, a copy
# of the site with its own web.config (the bin/ is laid into it).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
host=${HOST:-127.0.0.1}
port=${PORT:-8080}
fcgi_port=${FCGI_PORT:-9000}
project=$root/LobbyCentral.Online.Server
site=$(cd "${SITE_DIR:-$project}" && pwd)

dotnet build "$project/LobbyCentral.Online.Server.csproj" -nologo -v q >&2
if [ "$site" != "$project" ]; then
  mkdir -p "$site/bin" && cp "$project/bin/"*.dll "$site/bin/"
fi

run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
user root;
worker_processes 1;
error_log $run/error.log;
pid $run/nginx.pid;
events { worker_connections 256; }
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen $host:$port;
    root $site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$fcgi_port;
      fastcgi_read_timeout 300s;
    }
  }
}
CONF

fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi_port >"$run/fastcgi.log" 2>&1 &
fcgi=$!
nginx -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
stop() { kill "$web" "$fcgi" 2>/dev/null; wait "$web" "$fcgi" 2>/dev/null; rm -rf "$run"; exit 0; }
trap stop INT TERM
echo "LobbyCentral Online Server: http://$host:$port/request.ashx"
wait
